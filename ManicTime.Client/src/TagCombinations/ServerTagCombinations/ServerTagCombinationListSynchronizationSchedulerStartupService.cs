/*
 * Plugs the tag combination list synchronization scheduler into application startup and shutdown.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListSynchronizationSchedulerStartupService : IStartupService
	{
		private readonly ServerTagCombinationListSynchronizationScheduler _serverTagCombinationListSynchronizationScheduler;

		public ServerTagCombinationListSynchronizationSchedulerStartupService(
			ServerTagCombinationListSynchronizationScheduler serverTagCombinationListSynchronizationScheduler)
		{
			_serverTagCombinationListSynchronizationScheduler = serverTagCombinationListSynchronizationScheduler;
		}

		public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			// The scheduler throws InvalidOperationException if it has already been started, and
			// that exception passes through to the caller here.
			await _serverTagCombinationListSynchronizationScheduler.StartAsync(cancellationToken);
			return StartupServiceStartResult.Succeded;
		}

		public async Task StopAsync(CancellationToken cancellationToken)
		{
			// Stopping disposes the scheduler's timer and cancels any running synchronization.
			await _serverTagCombinationListSynchronizationScheduler.StopAsync(cancellationToken).ConfigureAwait(false);
		}
	}
}
