/*
 * Stages reported for a server tag combination list synchronization.
 */
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public enum ServerTagCombinationListSynchronizationStatusChangeType
	{
		Started,

		Completed,

		Canceled,

		ErrorOccured,
	}
}
