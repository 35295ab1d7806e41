// Placeholder so part 1 builds while synchronization is written; replaced by the real classes.
using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using ManicTime.Shared.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines.Caching;
using Oblatix.ManicTime.Shared.DeviceInformation;
namespace ManicTime.Client
{
	public class TimelineSynchronizationState { }
	public class TimelineSynchroniationChanges { }
}
namespace ManicTime.Client.ServerCommunication
{
	public class ServerHttpClientFactory { }
}
namespace ManicTime.Client.Storage.SslCertificates
{
	public class SslCertificateException { }
}
namespace ManicTime.Client.Synchronization
{
	public class TimelineSynchronizationStatusChanged { public TimelineSynchronizationStatusChanged(SettingsServer s, SettingsServerTimeline t, TimelineStatusChangeType c, Exception e) { } }
	public class TimelineEnvironmentDatabase { }
	public class ServerSynchronizationScheduler { public void Schedule(string serverId, TimeSpan delay) { } }
}
namespace ManicTime.Client.Storage.Synchronization
{
	public class TimelineSynchronizationStates { }
	public class TimelineSynchronizationService { public Task SynchronizeAsync(IRemoteTimelineSynchronizationDatabase remote, ILocalTimelineSynchronizationDatabase local, ITimelineSynchronizationStateHandler handler, TimelineSynchronizationDirection direction, int maxChangeCount, bool flag, ITimelineSynchronizerMaxChangeIdFilterProvider filter, Func<bool> continueSync, CancellationToken ct) => throw new NotImplementedException(); }
	public class LocalTimelineSynchronizationDatabase : ILocalTimelineSynchronizationDatabase { public LocalTimelineSynchronizationDatabase(ITimelineService a, TimelineLockService b, IDeviceInfoReader c, TimelineEnvironmentDatabase d) { }
		public Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(string timelineKey, string name, ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchemaType schemaType, Oblatix.ManicTime.Shared.SystemInformation.SystemEnvironment homeEnvironment, int? lastMasterChangeSequence, CancellationToken cancellationToken) => throw new NotImplementedException();
		public Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken) => throw new NotImplementedException();
		public Task<ManicTime.Shared.Storage.Timelines.ChangeLogs.Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, ManicTime.Storage.RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken) => throw new NotImplementedException();
		public Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ManicTime.Storage.RandomSequence expectedLastChangeId, ManicTime.Shared.Storage.Timelines.ChangeLogs.Change[] changes, int? lastMasterChangeSequence, CancellationToken cancellationToken) => throw new NotImplementedException();
		public Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken) => throw new NotImplementedException();
		public Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, ManicTime.Storage.RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken) => throw new NotImplementedException();
	}
	public class WebRemoteTimelineSynchronizationDatabase : IRemoteTimelineSynchronizationDatabase { public WebRemoteTimelineSynchronizationDatabase(ManicTime.Client.ServerCommunication.ServerHttpClientFactory f, string url, System.Net.NetworkCredential c, System.Collections.Generic.Dictionary<string, string> h) { }
		public Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken) => throw new NotImplementedException();
		public Task<TimelineSynchronizationState> CreateTimelineMasterAsync(string timelineKey, string name, ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchemaType schemaType, bool isReadOnly, bool overwriteIfExists, CancellationToken cancellationToken) => throw new NotImplementedException();
		public Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchemaType schemaType, string expectedEnvironmentId, ManicTime.Storage.RandomSequence expectedLastChangeId, ManicTime.Shared.Storage.Timelines.ChangeLogs.Change[] changes, string publicChangeLogLockKey, CancellationToken cancellationToken) => throw new NotImplementedException();
		public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken) => throw new NotImplementedException();
		public Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken) => throw new NotImplementedException();
		public Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, ManicTime.Storage.RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken) => throw new NotImplementedException();
	}
	public class DeviceTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler { public DeviceTimelineSynchronizationStateHandler(ITimelineCache c, IDeviceInfoReader d, SettingsServer s, SettingsServerTimeline t) { }
		public Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, CancellationToken cancellationToken) => throw new NotImplementedException();
		public Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, TimelineSynchronizationStates states, CancellationToken cancellationToken) => throw new NotImplementedException();
	}
	public class ServerTimelineSynchronizationStateHandler : DeviceTimelineSynchronizationStateHandler { public ServerTimelineSynchronizationStateHandler(ITimelineCache c, IDeviceInfoReader d, SettingsServer s, SettingsServerTimeline t) : base(c, d, s, t) { } }
}
