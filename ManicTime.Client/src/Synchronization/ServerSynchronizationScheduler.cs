using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;

namespace ManicTime.Client.Synchronization
{
	/// <summary>
	/// Runs a server's synchronization after a delay; a run already waiting for that server takes
	/// the new request in.
	/// </summary>
	public class ServerSynchronizationScheduler
	{
		private readonly ConcurrentDictionary<string, bool> _waiting = new ConcurrentDictionary<string, bool>();
		private readonly ServerSynchronizationService _serverSynchronizationService;
		private readonly GlobalAppSettings _appSettings;

		public ServerSynchronizationScheduler(ServerSynchronizationService serverSynchronizationService, GlobalAppSettings appSettings)
		{
			_serverSynchronizationService = serverSynchronizationService;
			_appSettings = appSettings;
		}

		public void Schedule(string serverId, TimeSpan delay)
		{
			if (_waiting.TryAdd(serverId ?? string.Empty, true))
				RunAsync(serverId, delay).Forget();
		}

		private async Task RunAsync(string serverId, TimeSpan delay)
		{
			await Task.Delay(delay).ConfigureAwait(false);
			_waiting.TryRemove(serverId ?? string.Empty, out _);
			var server = GetServer(serverId);
			// The sync goes on while the server stays in the settings and is not paused.
			if (server != null)
				await _serverSynchronizationService.SynchronizeAsync(server, () => GetServer(serverId)?.IsSyncPaused == false).ConfigureAwait(false);
		}

		private SettingsServer GetServer(string serverId)
		{
			var server = _appSettings.GetSnapshot().GetServer();
			return server?.Id == serverId ? server : null;
		}
	}
}
