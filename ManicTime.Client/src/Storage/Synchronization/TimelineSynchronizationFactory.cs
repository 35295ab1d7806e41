/*
 * Builds the three objects needed to sync one timeline with a server: a local database over shared
 * timeline services, a web remote database, and a state handler chosen by where the timeline
 * lives. ServerSynchronizationService calls all three for each timeline and passes the results to
 * the synchronization service. Each call returns a new instance, while the injected services are
 * shared by all of them.
 */
using System;
using Oblatix.ManicTime.Shared.DeviceInformation;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Synchronization;
using ManicTime.Shared.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines.Caching;

namespace ManicTime.Client.Storage.Synchronization
{
    public class TimelineSynchronizationFactory
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly ITimelineCache _timelineCache;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

        public TimelineSynchronizationFactory(
            ITimelineService timelineService,
            TimelineLockService timelineLockService,
            ITimelineCache timelineCache,
            IDeviceInfoReader deviceInfoReader,
            ServerHttpClientFactory serverHttpClientFactory,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase)
        {
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _timelineCache = timelineCache;
            _deviceInfoReader = deviceInfoReader;
            _serverHttpClientFactory = serverHttpClientFactory;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        }

        /// <summary>
        /// Every call returns a new local database built from the same injected services.
        /// </summary>
        public ILocalTimelineSynchronizationDatabase CreateLocal(SettingsServerTimeline settingsServerTimeline)
        {
            return new LocalTimelineSynchronizationDatabase(
                _timelineService, _timelineLockService, _deviceInfoReader, _timelineEnvironmentDatabase);
        }

        /// <summary>
        /// Connection details come only from the server's Url, Credentials and
        /// DefaultRequestHeaders.
        /// </summary>
        public IRemoteTimelineSynchronizationDatabase CreateRemote(SettingsServer server, SettingsServerTimeline timeline)
        {
            return new WebRemoteTimelineSynchronizationDatabase(
                _serverHttpClientFactory, server.Url, server.Credentials, server.DefaultRequestHeaders);
        }

        /// <summary>
        /// Device-home timelines get the device handler and server-home timelines get the server
        /// handler. Both handlers receive the same cache, device reader, server and timeline.
        /// </summary>
        public ITimelineSynchronizationStateHandler CreateHandler(SettingsServer server, SettingsServerTimeline settingsServerTimeline)
        {
            if (settingsServerTimeline.Home == TimelineHome.Device)
            {
                return new DeviceTimelineSynchronizationStateHandler(
                    _timelineCache, _deviceInfoReader, server, settingsServerTimeline);
            }
            else if(settingsServerTimeline.Home == TimelineHome.Server)
            {
                return new ServerTimelineSynchronizationStateHandler(
                    _timelineCache, _deviceInfoReader, server, settingsServerTimeline);
            }
            else
            {
                // Any other Home value throws here. In ServerSynchronizationService this reports
                // ErrorOccured and then ends that sync pass.
                throw new ArgumentOutOfRangeException($"Invalid timeline home: '{settingsServerTimeline.Home}'");
            }
        }
    }
}
