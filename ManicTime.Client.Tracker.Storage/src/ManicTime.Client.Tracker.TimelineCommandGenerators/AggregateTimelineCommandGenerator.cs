using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.DocumentTracking;
using Oblatix.ManicTime.Shared.Helpers;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators
{
    /// <summary>
    /// Turns tracker events into activity commands: an activated application (and document)
    /// creates one activity per timeline and ends the ones before it, time going on moves the
    /// active activities' end, a discarded activity is deleted. Commands on an activity created in
    /// the same batch are folded into its CreateActivity.
    /// </summary>
    public class AggregateTimelineCommandGenerator
    {
        /// <summary>
        /// The active activities (one per timeline) with their start.
        /// </summary>
        private readonly Dictionary<Guid, DateTimeOffset> _activeStartByKey = new Dictionary<Guid, DateTimeOffset>();

        public void ResetState() => _activeStartByKey.Clear();

        public LocalStoreBatch Apply(IEnumerable<TrackerEvent> events, LocalStoreBatch batch)
        {
            var commands = new List<object>();
            foreach (var @event in events)
            {
                if (@event is ActivityDiscarded)
                    _activeStartByKey.Keys.ToArray().Each(key => Delete(commands, key));
                else
                    _activeStartByKey.Each(kv => SetEnd(commands, kv.Key, kv.Value, @event.Time));

                if (@event is ApplicationActivated activated)
                {
                    _activeStartByKey.Clear();
                    Create(commands, activated.Time, ChangeLogSchemas.Application.Type.Name, activated.Application, activated.Title, null);
                    if (activated.Document != null)
                        Create(commands, activated.Time, ChangeLogSchemas.Document.Type.Name, activated.Document, activated.Document, activated.DocumentType ?? DocumentTypes.File);
                }
            }

            if (commands.Count > 0)
                batch.Commands.Add(new KeyValuePair<TimelineCommandType, List<object>>(TimelineCommandType.Activity, commands));
            return batch;
        }

        private void Create(List<object> commands, DateTimeOffset time, string timelineType, string groupName, string title, string groupType)
        {
            var create = new CreateActivity { Key = Guid.NewGuid(), Start = time, End = time };
            create.TimelineDetails.Add(new TimelineDetails
            {
                TimelineType = timelineType,
                Group = new TimelineGroup
                {
                    TimelineType = timelineType,
                    Key = groupName.ToLowerInvariant(),
                    Name = groupName,
                    // A colour that stays the same for the name.
                    Color = groupName.Aggregate(unchecked((int)0xFF000000), (color, c) => unchecked(color * 31 + c)) | unchecked((int)0xFF000000),
                    FileName = groupType == null ? groupName : null,
                    FullPath = groupType != null ? groupName : null,
                    GroupType = groupType,
                },
                // The title is the activity's item; without results it leaves the activity's values as they are.
                Items = { new TimelineItem { ItemType = EntityTypes.ActivityItem, Key = title ?? groupName, Name = title ?? groupName } },
            });
            commands.Add(create);
            _activeStartByKey[create.Key] = time;
        }

        private static void SetEnd(List<object> commands, Guid key, DateTimeOffset start, DateTimeOffset end)
        {
            var create = commands.OfType<CreateActivity>().FirstOrDefault(c => c.Key == key);
            if (create != null)
                create.End = end;
            else
            {
                var update = commands.OfType<UpdateActivity>().FirstOrDefault(u => u.ActivityKey == key);
                if (update == null)
                    commands.Add(update = new UpdateActivity { ActivityKey = key, Start = start });
                update.End = end;
            }
        }

        private void Delete(List<object> commands, Guid key)
        {
            _activeStartByKey.Remove(key);
            commands.RemoveAll(c => c is UpdateActivity u && u.ActivityKey == key);
            if (commands.RemoveAll(c => c is CreateActivity a && a.Key == key) == 0)
                commands.Add(new DeleteActivity { ActivityKey = key });
        }
    }
}
