/*
 * Describes what a local store writer reports after it writes a timeline. Each commit lists the
 * removed activities by timeline type and id, and the stored activities with their group key and
 * time range.
 */
using System;

namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    public interface ILocalStoreWriter : IDisposable
    {
        /// <summary>
        /// One commit per timeline written.
        /// </summary>
        IObservable<LocalStoreCommit> ObserveCommits();
    }

    /// <summary>
    /// Both arrays are kept exactly as passed, not copied.
    /// </summary>
    public class LocalStoreCommit
    {
        public LocalStoreCommit(LocalStoreActivityKey[] deletedActivities, LocalStoreActivity[] storedActivities)
        {
            DeletedActivities = deletedActivities;
            StoredActivities = storedActivities;
        }

        public LocalStoreActivityKey[] DeletedActivities { get; }

        public LocalStoreActivity[] StoredActivities { get; }
    }

    public class LocalStoreActivityKey
    {
        public LocalStoreActivityKey(string timelineType, int activityId)
        {
            TimelineType = timelineType;
            ActivityId = activityId;
        }

        public string TimelineType { get; }

        public int ActivityId { get; }
    }

    /// <summary>
    /// Adds the group key and times to the key. Its constructor takes activityId before
    /// timelineType, the reverse of the base constructor.
    /// </summary>
    public class LocalStoreActivity : LocalStoreActivityKey
    {
        public LocalStoreActivity(int activityId, string timelineType, string groupKey, DateTimeOffset? start, DateTimeOffset? end) : base(timelineType, activityId)
        {
            GroupKey = groupKey;
            Start = start;
            End = end;
        }

        public string GroupKey { get; }

        public DateTimeOffset? Start { get; }

        public DateTimeOffset? End { get; }
    }
}
