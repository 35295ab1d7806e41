/*
 * Turns an index name into a function that folds one change into a string-to-string map, and has
 * TimelineService run that function over a log's changes. TimelineService owns the entries and the
 * sequence each index has reached; this class decides only how a change moves entries. There are
 * four indexes: entity key to id, entity id to latest change id, type and id to latest change id,
 * and referenced id to reference count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared;

namespace ManicTime.Shared.Storage.Timelines
{
	/// <summary>
	/// Builds change-log indexes kept by the store, from the sequence an index is built to onwards.
	/// </summary>
	public class TimelineIndexService : ITimelineIndexService
	{
		private readonly TimelineService _timelineService;

		public TimelineIndexService(TimelineService timelineService)
		{
			_timelineService = timelineService;
		}

		public void StartUpdatingIndex(string changeLogKey, ChangeLogSchema schema, string indexName, int sequence)
		{
			// The function is resolved before the background task starts, so an unknown index name
			// throws to the caller rather than inside the task.
			var apply = GetApply(indexName);
			// The update runs on the thread pool and is not awaited, so this method returns before
			// the index reaches the sequence.
			Task.Run(() => _timelineService.UpdateIndex(changeLogKey, indexName, sequence, apply)).Forget();
		}

		private static Action<Dictionary<string, string>, Change> GetApply(string indexName)
		{
			switch (indexName)
			{
				case ChangeLogEntityKeyIndex.Name: return ApplyEntityKey;
				// Later changes overwrite earlier ones, so each entity id ends up mapped to its
				// latest change id.
				case ChangeLogEntityChangeByEntityIdIndex.Name: return (entries, c) => entries[c.EntityId.ToString()] = c.ChangeId.ToString();
				// Entries look like "Group/5", which keeps ids of different entity types apart.
				case ChangeLogEntityChangeByEntityTypeAndIdIndex.Name: return (entries, c) => entries[c.EntityType.Name + "/" + c.EntityId] = c.ChangeId.ToString();
				case ChangeLogEntityReferenceCountIndex.Name: return ApplyReferenceCount;
				default: throw new ArgumentException("Unknown index: " + indexName);
			}
		}

		/// <summary>
		/// Entity "key" value -> entity id, while the entity exists under that key.
		/// </summary>
		private static void ApplyEntityKey(Dictionary<string, string> entries, Change change)
		{
			// A changed key frees the old one: updating entity 7 from key "a" to "b" removes "a"
			// and sets "b" to "7".
			var oldKey = change.OldValues.GetValueOrDefault<string>("key");
			if (oldKey != null)
				entries.Remove(oldKey);
			var key = change.NewValues.GetValueOrDefault<string>("key");
			// A delete carries the key it had, so that key is removed instead of set.
			if (key != null && change.ChangeType == ChangeType.Delete)
				entries.Remove(key);
			else if (key != null)
				entries[key] = change.EntityId.ToString();
		}

		/// <summary>
		/// Referenced entity id (values named like groupId) -> how many entities refer to it: a
		/// create adds its references, an update moves those it replaced, a delete removes them.
		/// </summary>
		private static void ApplyReferenceCount(Dictionary<string, string> entries, Change change)
		{
			var isDelete = change.ChangeType == ChangeType.Delete;
			// A delete's references are in its NewValues, which is where the change factory's
			// deletes put them.
			var removed = isDelete ? change.NewValues : change.OldValues;
			// An update adds only names it also had before, so it moves the references it
			// replaced. Changing groupId from 3 to 4 counts 3 down and 4 up, while a groupId the
			// update sets for the first time is not counted.
			var added = isDelete ? Enumerable.Empty<KeyValuePair<string, object>>() : change.NewValues.Where(kv => change.ChangeType == ChangeType.CreateNew || change.OldValues.ContainsKey(kv.Key));
			References(removed).ToList().ForEach(id => Count(entries, id, -1));
			References(added).ToList().ForEach(id => Count(entries, id, 1));
		}

		/// <summary>
		/// Only int values whose name ends in "Id" count, so activityId and folderId are counted
		/// but the Guid-valued activityKey is not.
		/// </summary>
		private static IEnumerable<string> References(IEnumerable<KeyValuePair<string, object>> values) => values.Where(kv => kv.Key.EndsWith("Id") && kv.Value is int).Select(kv => kv.Value.ToString());

		private static void Count(Dictionary<string, string> entries, string id, int delta)
		{
			// Counts are stored as strings, and an entry at zero or below is removed: "2" minus 1
			// gives "1", and minus 1 again drops the id.
			var count = (entries.TryGetValue(id, out var value) ? int.Parse(value) : 0) + delta;
			if (count > 0)
				entries[id] = count.ToString();
			else
				entries.Remove(id);
		}
	}
}
