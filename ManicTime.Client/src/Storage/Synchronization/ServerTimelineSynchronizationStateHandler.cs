using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Synchronization;
using ManicTime.Shared.Storage.Timelines.Caching;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Client.Storage.Synchronization
{
	/// <summary>
	/// Home=Server: the server timeline is the master, kept locally as a replica whose home
	/// environment is the master's. A conflict deletes the replica, so the next sync creates it
	/// again from the master; its unpublished changes are lost.
	/// </summary>
	public class ServerTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
	{
		private readonly ITimelineCache _timelineCache;
		private readonly SettingsServerTimeline _serverTimeline;

		public ServerTimelineSynchronizationStateHandler(ITimelineCache timelineCache, IDeviceInfoReader deviceInfoReader, SettingsServer server, SettingsServerTimeline serverTimeline)
		{
			_timelineCache = timelineCache;
			_serverTimeline = serverTimeline;
		}

		/// <summary>
		/// The master by timeline key, or without one the server's timeline of the schema; null
		/// (nothing to sync) while the server has none.
		/// </summary>
		public async Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, CancellationToken cancellationToken)
		{
			var remoteState = _serverTimeline.TimelineKey != null
				? await remote.GetTimelineStateAsync(_serverTimeline.TimelineKey, cancellationToken).ConfigureAwait(false)
				: await remote.GetServerTimelineStateAsync(_serverTimeline.SchemaName, cancellationToken).ConfigureAwait(false);
			if (remoteState == null)
				return null;
			var key = remoteState.TimelineKey;
			var schemaType = ChangeLogSchemas.Get(remoteState.SchemaName).Type;
			var localState = await _timelineCache.GetTimelineAsync(key, cancellationToken).ConfigureAwait(false) == null
				? await local.CreateTimelineReplicaAsync(key, schemaType.Name, schemaType, new SystemEnvironment { Id = remoteState.EnvironmentId }, remoteState.LastChangeId?.Sequence, cancellationToken).ConfigureAwait(false)
				: await local.GetTimelineStateAsync(key, cancellationToken).ConfigureAwait(false);
			return new TimelineSynchronizationStates { TimelineKey = key, SchemaType = schemaType, EnvironmentId = localState.EnvironmentId, Local = localState, Remote = remoteState };
		}

		public async Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote,
			TimelineSynchronizationStates states, CancellationToken cancellationToken)
		{
			if (!(exception is TimelineSynchronizationException) || states == null)
				return false;
			await local.DeleteTimelineAsync(states.TimelineKey, exception.Message, cancellationToken).ConfigureAwait(false);
			return true;
		}
	}
}
