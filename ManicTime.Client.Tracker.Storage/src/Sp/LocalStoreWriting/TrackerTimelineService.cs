/*
 * Makes sure the tracker's local store timelines exist, creating any missing one with its default
 * groups or folders and adding a newly created one to the server synchronization settings. The
 * public method checks the settings mode, takes an in-process async lock and picks the schemas,
 * then the private overload takes a timeline lock keyed to the tracker timeline and finds or
 * creates one timeline per schema. The result is null when the mode is not Auto, otherwise the
 * found and created timelines in AllSchemas order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.SystemInformation;
using ManicTime.Client.Timelines;
using ManicTime.Storage;
using ManicTime.Shared.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Client.Synchronization;

namespace ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting
{
    public class TrackerTimelineService
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly LocalStoreChangeFactory _changeFactory;
        private readonly AsyncLock _lock = new AsyncLock();

        /// <summary>
        /// The only schemas CreateTimelineChanges accepts; any other name makes it throw.
        /// </summary>
        private static readonly ChangeLogSchema[] AllSchemas = {
            ChangeLogSchemas.ComputerUsage,
            ChangeLogSchemas.Application,
            ChangeLogSchemas.Document
        };

        public TrackerTimelineService(
            GlobalAppSettings appSettings,
            ITimelineService timelineService,
            TimelineLockService timelineLockService,
            IDeviceInfoReader deviceInfoReader,
            LocalStoreChangeFactory changeFactory)
        {
            _appSettings = appSettings;
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _deviceInfoReader = deviceInfoReader;
            _changeFactory = changeFactory;
        }

        public async Task<Timeline[]> EnsureTimelinesExistAsync(CancellationToken cancellationToken)
        {
            // A missing setting counts as Auto; any other mode returns null, not an empty array,
            // so callers must handle null.
            var localStoreSettingsMode = _appSettings.GetSnapshot().Get(ClientAppSettingNames.LocalStoreSettingsMode) ?? (int)LocalStoreSettingsMode.Auto;
            if (localStoreSettingsMode != (int)LocalStoreSettingsMode.Auto)
                return null;

            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                var localStoreTimelines = await _timelineService.GetLocalStoreTimelinesAsync().ConfigureAwait(false);
                var localStoreTimelineSchemas = localStoreTimelines.Select(x => x.SchemaName);
                // Keeps, in AllSchemas order, only the schemas whose type name appears among the
                // local store timelines' schema names; those are passed on to be found or created.
                var schemasToCreate = AllSchemas.Where(s => localStoreTimelineSchemas.Contains(s.Type.Name)).ToArray();

                return await EnsureTimelinesExistAsync(schemasToCreate, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<Timeline[]> EnsureTimelinesExistAsync(IEnumerable<ChangeLogSchema> timelineSchemas, CancellationToken cancellationToken)
        {
            // Callers using this key are serialized, so checking for an existing timeline and
            // creating a missing one cannot race between them.
            var lockKey = new TimelineLockKey(TimelineLockKey.ShareNamespaces.Tracker, TimelineLockKey.ShareIds.TrackerTimeline);
            using (await _timelineLockService.LockAsync(lockKey, cancellationToken).ConfigureAwait(false))
            {
                var result = new List<Timeline>();
                // With no schemas the timeline list is not fetched and an empty array is returned.
                if (timelineSchemas.Any())
                {
                    var allTimelines = await _timelineService.GetTimelinesAsync().ConfigureAwait(false);

                    foreach (var timelineSchema in timelineSchemas)
                    {
                        // Matched by schema type name across all timelines; when several match,
                        // the first one is reused and nothing is created.
                        var timeline = allTimelines.FirstOrDefault(x => x.Schema.Type.Name == timelineSchema.Type.Name);
                        if (timeline != null)
                            result.Add(timeline);
                        else
                        {
                            // System and device information are fetched only when a timeline has
                            // to be created, once per created timeline.
                            var systemInfo = SystemInfo.GetSystemInfo(SystemEnvironment.GetCurrent());
                            var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync().ConfigureAwait(false);
                            // The new timeline is owned by this device and carries the default
                            // changes for its schema.
                            var createTimeline = new CreateTimeline
                            {
                                SchemaName = timelineSchema.Type.Name,
                                OwnerId = deviceInfo.DeviceId,
                                SystemId = systemInfo.SystemId,
                                Changes = CreateTimelineChanges(timelineSchema.Type.Name)
                            };

                            timeline = await _timelineService.CreateTimelineAsync(createTimeline).ConfigureAwait(false);
                            result.Add(timeline);
                            // Without a server, or without synchronization settings for it, the
                            // timeline is created but not added to any synchronization settings.
                            var serverSynchronizationSettings = (await _appSettings.GetSnapshot().RetryingGetServerAsync())?.GetSynchronizationSettings();
                            if (serverSynchronizationSettings != null)
                            {
                                // Takes the first server timeline entry that covers this schema
                                // for device-homed timelines and includes the new timeline's id,
                                // schema id and encryption flag in it.
                                var timelineSettings = serverSynchronizationSettings.Timelines.FirstOrDefault(st => st.Includes(timelineSchema.Type.Name, TimelineHome.Device));
                                timelineSettings?.Include(timeline.Id, timeline.SchemaId, timeline.Encrypted);
                                var installationSynchronizationSettings = _appSettings.GetInstalation().GetSynchronizationSettings();
                                installationSynchronizationSettings.Add(timelineSettings);
                                // Server and installation synchronization settings are saved
                                // together in one call.
                                await _appSettings.GetSnapshot().SetSynchronization(serverSynchronizationSettings, installationSynchronizationSettings);
                            }
                        }
                    }
                }

                return result.ToArray();
            }
        }

        /// <summary>
        /// As an iterator, the body runs only when the returned sequence is enumerated, so an
        /// unknown schema name throws then and not at this call.
        /// </summary>
        private IEnumerable<Change> CreateTimelineChanges(string schemaName)
        {
            // changeId starts null and Next is called on it. The last call in each branch does not
            // store its result, as no change follows it.
            RandomSequence changeId = null;
            // Application timelines start with no default changes.
            if (schemaName == ChangeLogSchemas.Application.Type.Name)
            {
            }
            else if (schemaName == ChangeLogSchemas.Document.Type.Name)
            {
                // The folders get the numbers 2 and 3, in the order shown.
                yield return _changeFactory.CreateFolderChange(changeId = changeId.Next(), 2, "Web sites",
                    ColorHelper.ToRgbString(-9456156), "ManicTime/WebSites");
                yield return _changeFactory.CreateFolderChange(changeId.Next(), 3, "Files",
                    ColorHelper.ToRgbString(-8431530), "ManicTime/Files");
            }
            else if (schemaName == ChangeLogSchemas.ComputerUsage.Type.Name)
            {
                // Four computer usage groups numbered 2 to 5; Away, Session lock and Power off
                // share one color value.
                yield return _changeFactory.CreateComputerUsageGroupChange(changeId = changeId.Next(), 2, "Active",
                    ColorHelper.ToRgbString(-10704348), null, null, null, null, "ManicTime/Active");
                yield return _changeFactory.CreateComputerUsageGroupChange(changeId = changeId.Next(), 3, "Away",
                    ColorHelper.ToRgbString(-649984), null, null, null, null, "ManicTime/Away");
                yield return _changeFactory.CreateComputerUsageGroupChange(changeId = changeId.Next(), 4, "Session lock",
                    ColorHelper.ToRgbString(-649984), null, null, null, null, "ManicTime/SessionLocked");
                yield return _changeFactory.CreateComputerUsageGroupChange(changeId.Next(), 5, "Power off",
                    ColorHelper.ToRgbString(-649984), null, null, null, null, "ManicTime/PowerOff");
            }
            else
                throw new ArgumentException("Invalid schema name: " + schemaName);
        }
    }
}
