/*
 * The two ways a synchronization conflict can be resolved.
 */
namespace ManicTime.Client
{
	public enum SynchronizationConflictAction
	{
		Republish,

		Merge,
	}
}
