using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentTracking;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Client.DocumentTracking;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting;
using ManicTime.Shared.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreChangeGenerator
    {
        private readonly ITimelineService _timelineService;
        private readonly LocalStoreChangeFactory _changeFactory;
        private readonly TimelineLockService _timelineLockService;
        private readonly TrackerTimelineService _trackerTimelineService;

        private readonly Dictionary<string, string> _timelineKeyByTimelineType = new Dictionary<string, string>();

        private readonly Dictionary<string, int> FolderIdsByFolderKeys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            {DocumentTypes.WebSite, 2},
            {DocumentTypes.File, 3}
        };

        private ChangeLogSchema[] _trackedSchemas = new ChangeLogSchema[0];
        
        private readonly Dictionary<string, LruCache<Guid, CachedActivity>> _activityCache = new Dictionary<string, LruCache<Guid, CachedActivity>>();
        private readonly Dictionary<string, Timeline> _timelineCache = new Dictionary<string, Timeline>();

        public LocalStoreChangeGenerator(ITimelineService timelineService, LocalStoreChangeFactory changeFactory, TimelineLockService timelineLockService, TrackerTimelineService trackerTimelineService)
        {
            _timelineService = timelineService;
            _changeFactory = changeFactory;
            _timelineLockService = timelineLockService;
            _trackerTimelineService = trackerTimelineService;
        }

        public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(CancellationToken cancellationToken)
        {
            // Timeline keys are resolved before locking, because the lock is taken on the values
            // of _timelineKeyByTimelineType and an empty map would lock nothing.
            await EnsureTimelinesExistAsync(cancellationToken).ConfigureAwait(false);
            // Waits up to five seconds for the locks.
            return await _timelineLockService.LockAndGetTimelinesForUpdateAsync(_timelineKeyByTimelineType.Values.ToArray(), TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }

        private async Task EnsureTimelinesExistAsync(CancellationToken cancellationToken)
        {
            // Runs only once per cache lifetime; InvalidateCache empties the map so the next call
            // repeats setup.
            if (_timelineKeyByTimelineType.Count == 0)
            {
                var trackerTimelines = await _trackerTimelineService.EnsureTimelinesExistAsync(cancellationToken).ConfigureAwait(false);
                _trackedSchemas = trackerTimelines.Select(t => t.Schema).ToArray();
                // Schemas and timeline keys share an index, so _trackedSchemas[i] belongs to
                // trackerTimelines[i].
                for (int i = 0; i < _trackedSchemas.Length; i++)
                {
                    var timelineKey = trackerTimelines[i].TimelineKey;
                    _timelineKeyByTimelineType.Add(_trackedSchemas[i].Type.Name, timelineKey);
                    _timelineCache[timelineKey] = trackerTimelines[i];
                    // Each timeline keeps at most 100 recent activities.
                    _activityCache.Add(timelineKey, new LruCache<Guid, CachedActivity>(100));
                }
            }
        }

        public async Task<LocalStoreChangeGeneratorTimelineState[]> CreateChangesByTimelineKeyAsync(Timeline[] timelines, TimelineCommandType timelineCommandType, IEnumerable<object> commands, CancellationToken cancellationToken)
        {
            var timelineTypes = _trackedSchemas.Select(s => s.Type.Name).ToArray();

            // Single() throws unless exactly one of the passed timelines has each tracked key.
            var stateByTimelineType = timelineTypes.ToDictionary(tt => tt, tt => new LocalStoreProcessingTimelineState(timelines.Single(t => t.TimelineKey == _timelineKeyByTimelineType[tt])));

            foreach (var schema in _trackedSchemas)
            {
                var timelineKey = _timelineKeyByTimelineType[schema.Type.Name];
                // _timelineCache holds every tracked key: EnsureTimelinesExistAsync fills it and
                // CommitTimelineState keeps it current.
                await RefreshTimelineCacheAsync(_timelineCache[timelineKey], timelines.Single(t => t.TimelineKey == timelineKey), stateByTimelineType[schema.Type.Name], cancellationToken).ConfigureAwait(false);
            }

            foreach (var command in commands)
                await ProcessCommandAsync(command, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false);

            // Only timelines that received changes are returned; the previous last change and
            // entity ids let the caller base the write on the state before this batch.
            return stateByTimelineType.Values.Where(s => s.ContainsChanges).Select(s => new LocalStoreChangeGeneratorTimelineState(s.TimelineKey, s.LastChangeIdBeforeUpdate, s.LastEntityIdBeforeUpdate, s.GetChanges(), s.GetEntityKeysByEntityIds())).ToArray();
        }

        private async Task RefreshTimelineCacheAsync(Timeline cachedTimeline, Timeline timeline, LocalStoreProcessingTimelineState timelineState, CancellationToken cancellationToken)
        {
            if (!Equals(cachedTimeline.GetLastChangeId(), timeline.GetLastChangeId()))
            {
                // When both cached and current private change logs continue from the same point,
                // reading resumes from the cached public log's start rather than the cached last
                // change id.
                var lastChangeId = (cachedTimeline.PrivateChangeLog?.ContinuesFrom != null && cachedTimeline.PrivateChangeLog.ContinuesFrom.Equals(timeline.PrivateChangeLog?.ContinuesFrom)) ? cachedTimeline.PublicChangeLog.ContinuesFrom : cachedTimeline.GetLastChangeId();
                var activityCache = _activityCache[timeline.TimelineKey];
                // Snapshot of cached activities keyed by entity id with their time intervals;
                // changes are kept only for these ids or for activities whose local times overlap
                // one of them.
                var cachedActivitiesById = activityCache.GetAll().ToDictionary(kv => kv.Value.Change.EntityId, kv => kv.Value.Change.NewValues.GetActivityTimeInterval());
                while (true)
                {
                    // Changes are fetched in pages of up to 1000, starting after lastChangeId,
                    // until a page is empty or reaches the timeline's last change id.
                    var changes = await _timelineService.GetNewChangesAsync(timeline.TimelineKey, lastChangeId, 1000, cancellationToken).ConfigureAwait(false);
                    if (!changes.Changes.Any())
                        break;

                    // The page is reversed before grouping by entity id, so First() picks the
                    // newest change per activity in this page.
                    changes.Changes.Reverse().Where(c => c.EntityType == EntityTypes.Activity).GroupBy(c => c.EntityId).Select(g => g.First()).Select(c => new { c, timeInterval = c.NewValues.GetActivityTimeInterval() }).Where(x => cachedActivitiesById.ContainsKey(x.c.EntityId) || cachedActivitiesById.Values.Any(ca => ca.LocalTimesIntersectWith(x.timeInterval))).Each(x => timelineState.SetLastChangeByActivityId(x.c.EntityId, x.c));

                    changes.Changes.Where(c => c.EntityType == EntityTypes.Group).Each(c =>
                    {
                        // Group changes are indexed by group key; an update that carries an old
                        // key drops the old key's entry before recording the new key, so a renamed
                        // key is not found under its previous value.
                        if (c.ChangeType == ChangeType.CreateNew)
                            timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), c);
                        else if (c.ChangeType == ChangeType.Update && c.OldValues.ContainsKey("key"))
                        {
                            timelineState.SetGroupChange(c.OldValues.GetValue<string>("key"), null);
                            timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), c);
                        }
                        else if (c.ChangeType == ChangeType.Delete)
                            timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), null);
                    });

                    // The next page continues after the last change of this page; stopping at the
                    // timeline's last change id avoids one extra empty request.
                    lastChangeId = changes.Changes.Last().ChangeId;
                    if (lastChangeId.Equals(changes.Timeline.GetLastChangeId()))
                        break;
                }
            }
        }

        /// <summary>
        /// Stores the committed timeline as the new cache baseline and mirrors its activity changes
        /// into the LRU cache. Call it only after the changes were written.
        /// </summary>
        public void CommitTimelineState(Timeline timeline, LocalStoreChangeGeneratorTimelineState timelineState)
        {
            _timelineCache[timeline.TimelineKey] = timeline;
            var activityCache = _activityCache[timeline.TimelineKey];
            var activityChanges = timelineState.Changes.Where(c => c.EntityType == EntityTypes.Activity);
            foreach (var change in activityChanges)
            {
                var timelineActivityKey = (Guid) timelineState.EntityKeyByEntityId[change.EntityId];
                switch (change.ChangeType)
                {
                    case ChangeType.CreateNew:
                    case ChangeType.Update:
                        // The group id stored on the activity is mapped back to the group's entity
                        // key through the same state, so the group must have been registered
                        // there.
                        activityCache[timelineActivityKey] = new CachedActivity(change, (string)timelineState.EntityKeyByEntityId[change.NewValues.GetValue<int>("groupId")]);
                        break;
                    case ChangeType.Delete:
                        activityCache.Remove(timelineActivityKey);
                        break;
                    default:
                        // Any change type other than create, update or delete is rejected.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private async Task ProcessCommandAsync(object command, string[] timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            // Each handler returns false for a command of another type, so at most one handler
            // acts; unknown command types are ignored.
            if (await ProcessCreateActivityEventAsync(command as CreateActivity, stateByTimelineType, cancellationToken).ConfigureAwait(false)) { }
            else if (await ProcessDeleteActivityEventAsync(command as DeleteActivity, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false)) { }
            else if (await ProcessUpdateActivityTimeAsync(command as UpdateActivity, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false)) { }
        }

        private async Task<bool> ProcessCreateActivityEventAsync(CreateActivity createActivity, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (createActivity == null)
                return false;

            var changesByTimelineType = new Dictionary<string, Change>();
            // The applications timeline is processed first; the stable sort keeps the others in
            // input order.
            var details = createActivity.TimelineDetails.OrderBy(t => t.TimelineType == "ManicTime/Applications" ? 0 : 1);

            foreach (var timelineDetails in details)
            {
                var timelineState = stateByTimelineType[timelineDetails.TimelineType];
                // The group is ensured before the activity change so the group exists in the same
                // batch.
                if (timelineDetails.GroupKey != null)
                    await CreateGroupIfNotExistsAsync(timelineDetails.Group, stateByTimelineType, cancellationToken).ConfigureAwait(false);

                changesByTimelineType.Add(timelineState.TimelineSchema.Type.Name, 
                    _changeFactory.CreateActivityChange(timelineState.TimelineSchema, timelineState.UpdateLastChangeId(),
                        timelineState.UpdateLastEntityId(), createActivity.Key, createActivity.Start, createActivity.End, timelineState.GetGroupId(timelineDetails.GroupKey)));

                foreach (var item in timelineDetails.Items)
                {
                    // The current timeline's activity change gets an item change in the current
                    // timeline.
                    changesByTimelineType.Values.Where(c => c.TimelineType == timelineState.TimelineSchema.Type.Name).Each(c =>
                    {
                        var activityId = (Guid) c.NewValues.GetValue("key");
                        var activityChange = _changeFactory.CreateActivityItemChange(timelineState.TimelineSchema, timelineState.UpdateLastChangeId(),
                            activityId, item.ItemType.Name, item.Key, item.Name);

                        timelineState.AddChange(activityChange, item.Key, activityId);
                    });

                    var lastChange = changesByTimelineType[timelineState.TimelineSchema.Type.Name];

                    // An extra update is written only when the item's resulting values differ from
                    // the activity's current values, ignoring key and name; the change it replaces
                    // is added here, the update itself at the end.
                    if (item.ResultingValues != null && !item.ResultingValues.ValuesEqual(lastChange.NewValues.Without("key", "name")))
                    {
                        var activityChange = lastChange.CreateUpdate(timelineState.UpdateLastChangeId(), item.ResultingValues);
                        changesByTimelineType[timelineState.TimelineSchema.Type.Name] = activityChange;

                        timelineState.AddChange(lastChange, item.Key, (Guid) lastChange.NewValues.GetValue("key"));
                    }
                }
            }

            var lastTimelineType = details.Last().TimelineType;
            var lastTimelineState = stateByTimelineType[lastTimelineType];
            var lastTimelineChange = changesByTimelineType.Values.First(c => c.TimelineType == lastTimelineType);

            // A final update is added when any timeline has no items, or its last item's results
            // differ from the last timeline's activity values.
            if (createActivity.TimelineDetails.Any(td => td.Items.Count == 0 || td.Items.Last().ResultingValues != null && !td.Items.Last().ResultingValues.ValuesEqual(lastTimelineChange.NewValues.Without("key", "name"))))
            {
                // Builds one value per timeline type: the last item's resulting values, or the
                // request values without that item's key and name when there are no results.
                var resultingValues = new EntityValues(createActivity.TimelineDetails.Select(td => new {td, lastItem = td.Items.LastOrDefault()}).Select(x => new {x, oldValues = x.td.RequestValues.Without(x.lastItem?.Key??"", x.lastItem?.Name ?? "")}).Select(x => new {x, newValues = x.x.lastItem?.ResultingValues?? x.oldValues }).Select(x => new KeyValuePair<string, object?>(x.x.x.td.TimelineType, x.newValues)).ToDictionary(kv=> kv.Key, kv=> kv.Value));
                var resultingChange = lastTimelineChange.CreateUpdate(lastTimelineState.UpdateLastChangeId(), resultingValues);
                changesByTimelineType[lastTimelineType] = resultingChange;
                lastTimelineState.AddChange(lastTimelineChange, createActivity.Key, (Guid)resultingChange.NewValues.GetValue("key"));
            }
            
            // The final activity change for each timeline is added after its item changes.
            foreach (var change in changesByTimelineType)
                stateByTimelineType[change.Key].AddChange(change.Value, createActivity.Key, (Guid) change.Value.NewValues.GetValue("key"));
            
            return true;
        }

        private async Task CreateGroupIfNotExistsAsync(TimelineGroup group, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (group != null)
            {
                var timelineState = stateByTimelineType[group.TimelineType];

                var existingGroupChange = await GetGroupChangeAsync(timelineState, group.Key, cancellationToken).ConfigureAwait(false);

                if (existingGroupChange != null)
                {
                    UpdateGroupIfChanged(existingGroupChange, group, timelineState);
                }
                else
                {
                    Change groupChange;
                    switch (group.TimelineType)
                    {
                        case "ManicTime/Applications":
                            groupChange = _changeFactory.CreateApplicationGroupChange(
                                timelineState.TimelineSchema,
                                timelineState.UpdateLastChangeId(),
                                timelineState.UpdateLastEntityId(),
                                group.Name, group.Color.ToRgbString(), icon16: group.Icon16, icon32: group.Icon32, 
                                key: group.Key, fileName: group.FileName, company: group.Company, fullPath: group.FullPath, description: group.Description);
                            break;
                        case "ManicTime/Documents":
                            // A folder id is set only for group types that map to a known folder
                            // key, for example WebSite gives 2 and File gives 3; any other key
                            // gives the default 0.
                            var folderKey = group.GroupType != null ? DocumentFolderKeyMapper.Get(group.GroupType) : null;
                            int? folderId = folderKey != null ? FolderIdsByFolderKeys.GetValueOrDefault(folderKey) : null;
                            groupChange = _changeFactory.CreateDocumentGroupChange(
                                timelineState.UpdateLastChangeId(),
                                timelineState.UpdateLastEntityId(), group.Name, group.Color.ToRgbString(), null, group.Icon16, group.Icon32, 
                                folderId, group.Key, group.GroupType, group.FullPath);
                            break;
                        // Only the applications and documents timelines can hold groups.
                        default: throw new InvalidOperationException($"Unknown timeline type: {group.TimelineType}");
                    }
                    timelineState.AddChange(groupChange, group.Key);
                }
            }
        }

        private void UpdateGroupIfChanged(Change existingGroupChange, TimelineGroup group, LocalStoreProcessingTimelineState timelineState)
        {
            var newValues = existingGroupChange.NewValues;
            // Both variables start as the same reference; an update is written only when a
            // replacement makes them differ, so an unchanged group adds no change.
            var newValuesCopy = newValues;

            if (group.TimelineType == "ManicTime/Applications")
            {
                // A new 16-pixel icon replaces the colour and both icons together; null values are
                // left out and keep their stored values.
                if (group.Icon16 != null && !group.Icon16.IsEqualTo(newValues.GetValueOrDefault<byte[]>("icon16")))
                    newValuesCopy = newValuesCopy.AddOrReplaceWith(EntityValues.CreateNonNullValues(new KeyValuePair<string, object?>("color", group.Color.ToRgbString()), new KeyValuePair<string, object?>("icon16", group.Icon16), new KeyValuePair<string, object?>("icon32", group.Icon32)));

                if (newValues.GetValueOrDefault<string>("name") != group.Name)
                    newValuesCopy = newValuesCopy.AddOrReplaceWith(EntityValues.CreateNonNullValues(new KeyValuePair<string, object?>("name", group.Name)));
            }
            
            if (!ReferenceEquals(newValuesCopy, newValues))
            {
                var update = existingGroupChange.CreateUpdate(timelineState.UpdateLastChangeId(), newValuesCopy);
                timelineState.AddChange(update, group.Key);
            }
        }

        private async Task<bool> ProcessDeleteActivityEventAsync(DeleteActivity deleteActivity, IEnumerable<string> timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (deleteActivity == null)
                return false;

            // Activity keys are looked up in the caches of the tracked timelines, and only the
            // activity's own timeline is changed, so an activity evicted from its timeline's
            // 100-entry cache is not deleted and the command falls through.
            var activityCache = _activityCache.Values.FirstOrDefault(c => c.TryGet(deleteActivity.ActivityKey, out _)) ?? new LruCache<Guid, CachedActivity>(0);
            if (activityCache.TryGet(deleteActivity.ActivityKey, out CachedActivity cachedActivity))
            {
                foreach (var timelineType in new[] { cachedActivity.Change.TimelineType })
                {
                    var state = stateByTimelineType[timelineType];
                    var lastTimelineChange = state.GetLastChangeByActivityId(cachedActivity.Change.EntityId) ?? cachedActivity.Change;
                    // Timelines whose last change for this activity is already a delete are
                    // skipped, so a delete is never issued twice.
                    if (lastTimelineChange.ChangeType == ChangeType.Delete)
                        continue;

                    var timelineChanges = (await _timelineService.GetNewChangesAsync(state.TimelineKey, state.LastChangeIdBeforeUpdate, 1000, cancellationToken).ConfigureAwait(false)).Changes;
                    var change = _changeFactory.DeleteActivityChange(state.TimelineSchema, state.UpdateLastChangeId(), cachedActivity.Change.EntityId, deleteActivity.ActivityKey);

                    // Item changes are selected from the first page only, and each one matching
                    // the activity gets a delete.
                    var activityItemChanges = timelineChanges.Where(c => c.EntityType.TableName.StartsWith("ActivityItem")).Where(c => (int) c.NewValues.GetValue("activityId") == cachedActivity.Change.EntityId);
                    foreach (var activityItemChange in activityItemChanges)
                    {
                        var itemChange = _changeFactory.DeleteActivityItemChange(state.TimelineSchema, state.UpdateLastChangeId(), activityItemChange, cachedActivity.Change.EntityId, (Guid)lastTimelineChange.NewValues.GetValue("key"));
                        state.AddChange(itemChange, change.NewValues.GetValue<string>("key"), (Guid) change.NewValues.GetValue("key"));
                    }

                    while (timelineChanges.Count >= 1000)
                        timelineChanges = (await _timelineService.GetNewChangesAsync(state.TimelineKey, timelineChanges.ElementAt(1000 - 1).ChangeId, 1000, cancellationToken).ConfigureAwait(false)).Changes;

                    // The activity delete is added after its item deletes.
                    state.AddChange(change, change.NewValues.GetValue<string>("key"), (Guid) change.NewValues.GetValue("key"));
                }
                // Removing the key makes a repeated delete of the same activity return false.
                activityCache.Remove(deleteActivity.ActivityKey);
                return true;
            }

            return false;
        }

        private async Task<bool> ProcessUpdateActivityTimeAsync(UpdateActivity updateActivity, IEnumerable<string> timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            // An update needs both start and end; otherwise the command is not handled.
            if (updateActivity?.Start != null && updateActivity.End != null)
            {
                var activityCache = _activityCache.Values.FirstOrDefault(c => c.TryGet(updateActivity.ActivityKey, out _)) ?? new LruCache<Guid, CachedActivity>(0);
                if (activityCache.TryGet(updateActivity.ActivityKey, out CachedActivity cachedActivity))
                {
                    foreach (var timelineType in new[] { cachedActivity.Change.TimelineType })
                    {
                        var state = stateByTimelineType[timelineType];
                        var lastTimelineChange = state.GetLastChangeByActivityId(cachedActivity.Change.EntityId) ?? cachedActivity.Change;
                        // The group is read so that the commit can name the activity's group.
                        await GetGroupChangeAsync(state, cachedActivity.GroupKey, cancellationToken).ConfigureAwait(false);

                        // Looks for the original version of the activity, first in the pending
                        // changes, then in the store after the cached change.
                        var originalChange = FindActivityChange(state.Changes, cachedActivity.Change, (int)lastTimelineChange.NewValues.GetValue("groupId"), null, null);
                        TimeInterval initialTimeInterval;

                        if (originalChange != null)
                            initialTimeInterval = originalChange.NewValues.GetActivityTimeInterval();
                        else
                        {
                            var changes = await _timelineService.GetNewChangesAsync(state.TimelineKey, cachedActivity.Change.ChangeId, 1000, cancellationToken).ConfigureAwait(false);
                            originalChange = FindActivityChange(changes.Changes, cachedActivity.Change, (int) lastTimelineChange.NewValues.GetValue("groupId"), null , null);
                            // Falls back to the cached interval when neither source holds a match.
                            initialTimeInterval = originalChange?.NewValues.GetActivityTimeInterval() ?? cachedActivity.Change.NewValues.GetActivityTimeInterval();
                        }

                        if (updateActivity.Start != initialTimeInterval.Start || updateActivity.End != initialTimeInterval.End)
                        {
                            // Timelines other than the activity's own first reuse an existing
                            // change matching the new times, and create an update only when none
                            // is found.
                            if (timelineType != cachedActivity.Change.TimelineType)
                            {
                                var matchingChange = FindActivityChange(state.Changes, cachedActivity.Change, (int) lastTimelineChange.NewValues.GetValue("groupId"), updateActivity.Start, updateActivity.End);

                                if (matchingChange != null)
                                    lastTimelineChange = matchingChange;
                                else
                                {
                                    var timelineChanges = await _timelineService.GetNewChangesAsync(state.TimelineKey, cachedActivity.Change.ChangeId, 1000, cancellationToken).ConfigureAwait(false);
                                    matchingChange = FindActivityChange(timelineChanges.Changes, cachedActivity.Change, (int) lastTimelineChange.NewValues.GetValue("groupId"), updateActivity.Start, updateActivity.End);

                                    if (matchingChange != null)
                                        lastTimelineChange = matchingChange;
                                    else
                                    {
                                        var change = _changeFactory.UpdateActivityChange(state.TimelineSchema, state.UpdateLastChangeId(), cachedActivity.Change.EntityId, updateActivity.Start, updateActivity.End);
                                        state.AddChange(change, change.NewValues.GetValue<string>("key"), (Guid) change.NewValues.GetValue("key"));
                                    }
                                }
                            }

                            // On the activity's own timeline the time update is written only while
                            // the cached interval still equals the initial one.
                            if (timelineType != cachedActivity.Change.TimelineType || cachedActivity.Change.NewValues.GetActivityTimeInterval() == initialTimeInterval)
                            {
                                var change = lastTimelineChange.CreateUpdate(state.UpdateLastChangeId(),
                                    new EntityValues(new KeyValuePair<string, object?>(ActivityTimeInterval.FieldName, updateActivity.TimeInterval.ToByteArray())));
                                state.AddChange(change, change.NewValues.GetValue<string>("key"), (Guid) change.NewValues.GetValue("key"));
                            }
                        }
                        else if (updateActivity.Start == initialTimeInterval.Start || updateActivity.End == initialTimeInterval.End)
                        {
                            var timelineChanges = await _timelineService.GetNewChangesAsync(state.TimelineKey, cachedActivity.Change.ChangeId, 1000, cancellationToken).ConfigureAwait(false);
                            foreach (var timelineChange in timelineChanges.Changes.Where(c => c.EntityType.IsActivityItem()))
                            {
                                var change = lastTimelineChange.CreateUpdate(state.UpdateLastChangeId(),
                                    new EntityValues(new KeyValuePair<string, object?>(ActivityTimeInterval.FieldName, updateActivity.TimeInterval.ToByteArray())));
                                state.AddChange(change, change.NewValues.GetValue<string>("key"), (Guid) change.NewValues.GetValue("key"));
                            }
                        }
                    }
                    return true;
                }
            }

            return false;
        }

        private Change FindActivityChange(IEnumerable<Change> changes, Change cachedChange, int groupId, DateTimeOffset? start, DateTimeOffset? end)
        {
            // Searched newest first, so the latest matching activity change wins.
            return changes.Reverse().FirstOrDefault(c => c.EntityType == EntityTypes.Activity && AreChangeActivitiesEqual(cachedChange, c, groupId, start, end));
        }

        private bool AreChangeActivitiesEqual(Change oldChange, Change change, int groupId, DateTimeOffset? start, DateTimeOffset? end)
        {
            // Null start or end means that bound is not compared.
            if (start != null && change.NewValues.GetActivityTimeInterval().Start != start || end != null && change.NewValues.GetActivityTimeInterval().End != end)
                return false;
            // Matches require the same group id, the same number of values, and equal values apart
            // from the time interval and group id.
            return change.NewValues.GetValue<int>("groupId") == groupId && change.NewValues.Count == oldChange.NewValues.Count && change.NewValues.All(kv => kv.Key == ActivityTimeInterval.FieldName || kv.Key == "groupId" || (oldChange.NewValues.ContainsKey(kv.Key) && EntityValues.ValuesEqual(oldChange.NewValues[kv.Key], kv.Value)));
        }

        private async Task<Change> GetGroupChangeAsync(LocalStoreProcessingTimelineState timelineState, string groupKey, CancellationToken cancellationToken)
        {
            // Groups are read from the store only on a miss; the result, including null, is cached
            // in the state so the store is asked at most once per key.
            if (!timelineState.TryGetGroupChangeByGroupKey(groupKey, out Change existingGroup))
            {
                existingGroup = await _timelineService.GetLastChangeByEntityKeyAsync(timelineState.TimelineKey, EntityTypes.Group, groupKey, cancellationToken).ConfigureAwait(false);
                timelineState.SetGroupChange(groupKey, existingGroup);
            }
            return existingGroup;
        }

        /// <summary>
        /// Clears keys, activity caches and cached timelines together; the next lock call rebuilds
        /// the key map and activity caches.
        /// </summary>
        public void InvalidateCache()
        {
            _timelineKeyByTimelineType.Clear();
            _activityCache.Clear();
            _timelineCache.Clear();
        }
    }
}
