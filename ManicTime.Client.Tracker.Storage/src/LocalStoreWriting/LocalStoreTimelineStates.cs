using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Shared.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// The changes being generated for one timeline, with the ids they take and the groups and
    /// activities they refer to.
    /// </summary>
    public class LocalStoreProcessingTimelineState
    {
        private readonly List<Change> _changes = new List<Change>();
        private readonly Dictionary<int, object> _entityKeyByEntityId = new Dictionary<int, object>();
        private readonly Dictionary<int, Change> _lastChangeByActivityId = new Dictionary<int, Change>();
        private readonly Dictionary<string, Change> _groupChangeByGroupKey = new Dictionary<string, Change>();
        private RandomSequence _lastChangeId;
        private int _lastEntityId;

        public LocalStoreProcessingTimelineState(Timeline timeline)
        {
            TimelineKey = timeline.TimelineKey;
            TimelineSchema = timeline.Schema;
            _lastChangeId = LastChangeIdBeforeUpdate = timeline.GetLastChangeId();
            // Each entity is created by a change of its own and the default ones start at id 2, so
            // ids above the last change's sequence + 1 are free.
            _lastEntityId = LastEntityIdBeforeUpdate = (LastChangeIdBeforeUpdate?.Sequence ?? 0) + 1;
        }

        public string TimelineKey { get; }

        public ChangeLogSchema TimelineSchema { get; }

        public RandomSequence LastChangeIdBeforeUpdate { get; }

        public int LastEntityIdBeforeUpdate { get; }

        /// <summary>
        /// In change id order, whatever the order they were added in.
        /// </summary>
        public IReadOnlyList<Change> Changes => _changes.OrderBy(c => c.ChangeId.Sequence).ToArray();

        public bool ContainsChanges => _changes.Count > 0;

        public RandomSequence UpdateLastChangeId() => _lastChangeId = _lastChangeId.Next();

        public int UpdateLastEntityId() => ++_lastEntityId;

        /// <summary>
        /// entityKey: a group's key; activityKey: the key of the activity the change is about.
        /// </summary>
        public void AddChange(Change change, object entityKey, Guid? activityKey = null)
        {
            // The factory's new items come without an entity id of their own: they get the next one.
            if (change.EntityType.IsActivityItem() && change.ChangeType == ChangeType.CreateNew)
                change.EntityId = UpdateLastEntityId();
            _changes.Add(change);
            if (change.EntityType == EntityTypes.Activity)
            {
                _entityKeyByEntityId[change.EntityId] = activityKey;
                SetLastChangeByActivityId(change.EntityId, change);
            }
            else if (change.EntityType == EntityTypes.Group)
                SetGroupChange((string)entityKey, change);
        }

        public Change[] GetChanges() => Changes.ToArray();

        public Dictionary<int, object> GetEntityKeysByEntityIds() => new Dictionary<int, object>(_entityKeyByEntityId);

        public void SetLastChangeByActivityId(int activityId, Change change) => _lastChangeByActivityId[activityId] = change;

        public Change GetLastChangeByActivityId(int activityId) => _lastChangeByActivityId.GetValueOrDefault(activityId);

        /// <summary>
        /// A null change records that the group does not exist.
        /// </summary>
        public void SetGroupChange(string groupKey, Change change)
        {
            _groupChangeByGroupKey[groupKey] = change;
            if (change != null)
                _entityKeyByEntityId[change.EntityId] = groupKey;
        }

        public bool TryGetGroupChangeByGroupKey(string groupKey, out Change change) => _groupChangeByGroupKey.TryGetValue(groupKey, out change);

        public int? GetGroupId(string groupKey) => groupKey != null && TryGetGroupChangeByGroupKey(groupKey, out var change) ? change?.EntityId : null;
    }

    /// <summary>
    /// The changes generated for one timeline, ready to be committed.
    /// </summary>
    public class LocalStoreChangeGeneratorTimelineState
    {
        public LocalStoreChangeGeneratorTimelineState(string timelineKey, RandomSequence lastChangeIdBeforeUpdate, int lastEntityIdBeforeUpdate, Change[] changes, Dictionary<int, object> entityKeyByEntityId)
        {
            TimelineKey = timelineKey;
            LastChangeIdBeforeUpdate = lastChangeIdBeforeUpdate;
            LastEntityIdBeforeUpdate = lastEntityIdBeforeUpdate;
            Changes = changes;
            EntityKeyByEntityId = entityKeyByEntityId;
        }

        public string TimelineKey { get; }

        public RandomSequence LastChangeIdBeforeUpdate { get; }

        public int LastEntityIdBeforeUpdate { get; }

        public Change[] Changes { get; }

        /// <summary>
        /// Activities' keys (Guid) and groups' keys (string) by entity id.
        /// </summary>
        public Dictionary<int, object> EntityKeyByEntityId { get; }

        public RandomSequence LastChangeId => Changes.Last().ChangeId;
    }

    /// <summary>
    /// A written activity: its last change and its group's key.
    /// </summary>
    public class CachedActivity
    {
        public CachedActivity(Change change, string groupKey)
        {
            Change = change;
            GroupKey = groupKey;
        }

        public Change Change { get; }

        public string GroupKey { get; }
    }
}
