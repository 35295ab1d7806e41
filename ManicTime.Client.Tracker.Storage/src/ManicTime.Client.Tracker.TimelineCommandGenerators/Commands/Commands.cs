using System;
using System.Collections.Generic;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// The kind of a batch's commands; activity commands are all the tracker makes.
    /// </summary>
    public enum TimelineCommandType
    {
        Activity,
    }

    /// <summary>
    /// A new activity, written to the timeline of each of its details under the same key.
    /// </summary>
    public class CreateActivity
    {
        public Guid Key { get; set; }

        public DateTimeOffset? Start { get; set; }

        public DateTimeOffset? End { get; set; }

        public List<TimelineDetails> TimelineDetails { get; set; } = new List<TimelineDetails>();
    }

    /// <summary>
    /// New start and end of a written activity.
    /// </summary>
    public class UpdateActivity
    {
        public Guid ActivityKey { get; set; }

        public DateTimeOffset? Start { get; set; }

        public DateTimeOffset? End { get; set; }

        public TimeInterval TimeInterval => new TimeInterval(Start, End);
    }

    public class DeleteActivity
    {
        public Guid ActivityKey { get; set; }
    }

    /// <summary>
    /// What an activity holds in one timeline (a schema name): its group, items and values.
    /// </summary>
    public class TimelineDetails
    {
        public string TimelineType { get; set; }

        public TimelineGroup Group { get; set; }

        public string GroupKey => Group?.Key;

        public List<TimelineItem> Items { get; set; } = new List<TimelineItem>();

        public EntityValues RequestValues { get; set; } = new EntityValues();
    }

    public class TimelineGroup
    {
        public string TimelineType { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }

        public int Color { get; set; }

        public byte[] Icon16 { get; set; }

        public byte[] Icon32 { get; set; }

        public string FileName { get; set; }

        public string Company { get; set; }

        public string FullPath { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Documents: a DocumentTypes value.
        /// </summary>
        public string GroupType { get; set; }
    }

    /// <summary>
    /// An entity of ItemType attached to the activity; ResultingValues, when set, are the
    /// activity's values after it.
    /// </summary>
    public class TimelineItem
    {
        public EntityType ItemType { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }

        public EntityValues ResultingValues { get; set; }
    }
}
