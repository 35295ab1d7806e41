using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Synchronization;
using ManicTime.Shared.Storage.Timelines.Caching;
using Oblatix.ManicTime.Shared.DeviceInformation;

namespace ManicTime.Client.Storage.Synchronization
{
	/// <summary>
	/// Home=Device: the local timeline is the master; the server's copy is created when missing.
	/// Failures are not handled: the local master is never reset to match the server.
	/// </summary>
	public class DeviceTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
	{
		private readonly ITimelineCache _timelineCache;
		private readonly SettingsServerTimeline _serverTimeline;

		public DeviceTimelineSynchronizationStateHandler(ITimelineCache timelineCache, IDeviceInfoReader deviceInfoReader, SettingsServer server, SettingsServerTimeline serverTimeline)
		{
			_timelineCache = timelineCache;
			_serverTimeline = serverTimeline;
		}

		/// <summary>
		/// Null (nothing to sync) while the local timeline does not exist.
		/// </summary>
		public async Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, CancellationToken cancellationToken)
		{
			var key = _serverTimeline.TimelineKey;
			var timeline = key == null ? null : await _timelineCache.GetTimelineAsync(key, cancellationToken).ConfigureAwait(false);
			if (timeline == null)
				return null;
			var schemaType = timeline.Schema.Type;
			var remoteState = await remote.GetTimelineStateAsync(key, cancellationToken).ConfigureAwait(false)
				?? await remote.CreateTimelineMasterAsync(key, schemaType.Name, schemaType, false, false, cancellationToken).ConfigureAwait(false);
			return new TimelineSynchronizationStates
			{
				TimelineKey = key,
				SchemaType = schemaType,
				EnvironmentId = remoteState.EnvironmentId,
				Local = await local.GetTimelineStateAsync(key, cancellationToken).ConfigureAwait(false),
				Remote = remoteState,
			};
		}

		public Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote,
			TimelineSynchronizationStates states, CancellationToken cancellationToken)
		{
			return Task.FromResult(false);
		}
	}
}
