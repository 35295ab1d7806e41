/*
 * Names the index mapping each entity key to its entity id.
 */
namespace ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
	public static class ChangeLogEntityKeyIndex
	{
		public const string Name = "EntityKey";
	}
}
