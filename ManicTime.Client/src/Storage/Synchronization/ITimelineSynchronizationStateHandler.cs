/*
 * Sets up the synchronization states from a local and a remote database. It then decides how to
 * react when synchronization throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.Synchronization
{
	public interface ITimelineSynchronizationStateHandler
	{
		Task<TimelineSynchronizationStates> InitializeStatesAsync(
			ILocalTimelineSynchronizationDatabase local,
			IRemoteTimelineSynchronizationDatabase remote,
			CancellationToken cancellationToken);

		/// <summary>
		/// The boolean result reports the handler's decision about the given exception, made with
		/// access to both databases and the current states.
		/// </summary>
		Task<bool> HandleSynchronizationExceptionAsync(
			Exception exception,
			ILocalTimelineSynchronizationDatabase local,
			IRemoteTimelineSynchronizationDatabase remote,
			TimelineSynchronizationStates states,
			CancellationToken cancellationToken);
	}
}
