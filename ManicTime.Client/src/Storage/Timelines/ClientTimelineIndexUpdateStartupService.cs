/*
 * Plugs the client index update service into application startup and shutdown. StartAsync returns
 * Succeded right after Start subscribes, before the delayed first indexing pass runs.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;
using ManicTime.Shared.Storage.Timelines;

namespace ManicTime.Client.Storage.Timelines
{
	public class ClientTimelineIndexUpdateStartupService : IStartupService
	{
		private readonly ClientTimelineIndexUpdateService _clientTimelineIndexUpdateService;

		public ClientTimelineIndexUpdateStartupService(ClientTimelineIndexUpdateService clientTimelineIndexUpdateService)
		{
			_clientTimelineIndexUpdateService = clientTimelineIndexUpdateService;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			_clientTimelineIndexUpdateService.Start();
			return Task.FromResult(StartupServiceStartResult.Succeded);
		}

		/// <summary>
		/// Stop runs synchronously; the returned task is already complete.
		/// </summary>
		public Task StopAsync(CancellationToken cancellationToken)
		{
			_clientTimelineIndexUpdateService.Stop();
			return Task.FromResult(true);
		}
	}
}
