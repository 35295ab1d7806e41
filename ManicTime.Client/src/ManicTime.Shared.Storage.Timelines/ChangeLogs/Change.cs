using System.Linq;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Shared.Storage.Timelines.ChangeLogs
{
	public enum ChangeType
	{
		CreateNew,

		Update,

		Delete,
	}

	/// <summary>
	/// One entry of a change log: NewValues are all the entity's values after the change, OldValues
	/// the earlier values of those that the change replaced.
	/// </summary>
	public class Change
	{
		public RandomSequence ChangeId { get; set; }

		public string TimelineType { get; set; }

		public EntityType EntityType { get; set; }

		public int EntityId { get; set; }

		public ChangeType ChangeType { get; set; }

		public EntityValues NewValues { get; set; } = new EntityValues();

		public EntityValues OldValues { get; set; } = new EntityValues();

		public Change CreateUpdate(RandomSequence changeId, EntityValues values)
		{
			return new Change
			{
				ChangeId = changeId,
				TimelineType = TimelineType,
				EntityType = EntityType,
				EntityId = EntityId,
				ChangeType = ChangeType.Update,
				NewValues = NewValues.AddOrReplaceWith(values),
				OldValues = new EntityValues(NewValues.Where(kv => values.ContainsKey(kv.Key) && !EntityValues.ValuesEqual(kv.Value, values[kv.Key]))),
			};
		}
	}
}
