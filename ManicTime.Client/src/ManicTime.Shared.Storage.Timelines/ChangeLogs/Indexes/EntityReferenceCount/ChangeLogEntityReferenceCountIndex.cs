/*
 * Names the index counting how many entities reference each id.
 */
namespace ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount
{
	public static class ChangeLogEntityReferenceCountIndex
	{
		public const string Name = "EntityReferenceCount";
	}
}
