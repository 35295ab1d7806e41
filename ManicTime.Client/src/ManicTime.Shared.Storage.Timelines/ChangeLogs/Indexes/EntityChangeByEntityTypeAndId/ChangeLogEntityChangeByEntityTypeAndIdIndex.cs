/*
 * Names the index mapping type and id to latest change id.
 */
namespace ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId
{
	public static class ChangeLogEntityChangeByEntityTypeAndIdIndex
	{
		public const string Name = "EntityChangeByEntityTypeAndId";
	}
}
