/*
 * Lifecycle stages reported for a timeline's synchronization.
 */
namespace ManicTime.Client.Synchronization
{
	public enum TimelineStatusChangeType
	{
		Started,

		Completed,

		ErrorOccured,
	}
}
