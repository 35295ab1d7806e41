/*
 * Names the index mapping each entity id to its latest change id.
 */
namespace ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId
{
	public static class ChangeLogEntityChangeByEntityIdIndex
	{
		public const string Name = "EntityChangeByEntityId";
	}
}
