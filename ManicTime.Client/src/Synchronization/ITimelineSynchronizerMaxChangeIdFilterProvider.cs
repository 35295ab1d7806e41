/*
 * Chooses the highest change id to take from a batch, and reports through stop whether to halt.
 */
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Storage;

namespace ManicTime.Client.Synchronization
{
	public interface ITimelineSynchronizerMaxChangeIdFilterProvider
	{
		RandomSequence GetMaxChangeId(Change[] changes, out bool stop);
	}
}
