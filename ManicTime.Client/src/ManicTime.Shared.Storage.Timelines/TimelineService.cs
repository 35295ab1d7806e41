/*
 * Keeps every timeline in one dictionary and rewrites a single JSON file after each change. Each
 * timeline has a public change log and an optional private log of changes not yet published. All
 * reads and writes take the lock on that dictionary. Writes go through SaveAsync, which applies a
 * change, saves, takes a snapshot and raises TimelineSavedEvent after the lock is released.
 * Callers only ever get Timeline snapshots, never the stored objects, and index updates from
 * TimelineIndexService arrive through UpdateIndex under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Shared.Storage.Timelines.Caching;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Shared.Storage.Timelines
{
	/// <summary>
	/// The local timeline store: all timelines in memory, saved to one JSON file of the data folder
	/// after every change. Each save is published as a TimelineSavedEvent (null timeline: deleted).
	/// </summary>
	public class TimelineService : ITimelineService, ITimelineCache, IObservable<TimelineSavedEvent>
	{
		private readonly string _path;
		private readonly Dictionary<string, StoredTimeline> _timelines;
		/// <summary>
		/// Synchronized so that events raised from different threads reach subscribers one at a
		/// time.
		/// </summary>
		private readonly ISubject<TimelineSavedEvent> _saved = Subject.Synchronize(new Subject<TimelineSavedEvent>());
		private readonly GlobalAppSettings _appSettings;

		public TimelineService(GlobalAppSettings appSettings)
		{
			_appSettings = appSettings;
			_path = Path.Combine(appSettings.DataFolder, "timelines.json");
			// A missing file means an empty store; an existing file holds the array of stored
			// timelines that Save writes.
			var stored = File.Exists(_path) ? JsonSerializer.Deserialize<StoredTimeline[]>(File.ReadAllText(_path), GlobalAppSettings.JsonOptions) : new StoredTimeline[0];
			// ToDictionary throws if the file holds two timelines with the same key.
			_timelines = stored.ToDictionary(t => t.TimelineKey);
		}

		public IDisposable Subscribe(IObserver<TimelineSavedEvent> observer) => _saved.Subscribe(observer);

		public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default)
		{
			// Snapshots are built inside the lock, so no write can interleave with them.
			lock (_timelines)
				return Task.FromResult(_timelines.Values.Select(Snapshot).ToArray());
		}

		public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default)
		{
			lock (_timelines)
				return Task.FromResult(_timelines.TryGetValue(timelineKey, out var timeline) ? Snapshot(timeline) : null);
		}

		public Task<LocalStoreTimeline[]> GetLocalStoreTimelinesAsync(CancellationToken cancellationToken = default)
		{
			// The schema names listed under the "localStore.timelines" setting, or none when the
			// setting is unset.
			var schemaNames = _appSettings.GetSnapshot().Get<string[]>("localStore.timelines") ?? new string[0];
			return Task.FromResult(schemaNames.Select(n => new LocalStoreTimeline { SchemaName = n }).ToArray());
		}

		public Task<TimelineChanges> GetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
		{
			lock (_timelines)
			{
				// An unknown timeline key throws KeyNotFoundException, here and in the other
				// change lookups.
				var timeline = _timelines[timelineKey];
				var changes = timeline.GetChanges().ToList();
				// After the change with that id; an id no longer in the logs counts by its sequence.
				var start = afterChangeId == null ? 0 : changes.FindIndex(c => c.ChangeId.Equals(afterChangeId)) + 1;
				// For example, with changes at sequences 1 to 5 and the id of 3: FindIndex gives
				// 2, start is 3, and 4 and 5 are returned. An id that is not found gives start 0,
				// and the sequence comparison is used instead. Public changes come before private
				// ones, and at most maxChangeCount are taken.
				var newChanges = start > 0 || afterChangeId == null ? changes.Skip(start) : changes.Where(c => c.ChangeId.Sequence > afterChangeId.Sequence);
				return Task.FromResult(new TimelineChanges(Snapshot(timeline), newChanges.Take(maxChangeCount).ToArray()));
			}
		}

		public Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken)
		{
			lock (_timelines)
			{
				var timeline = _timelines[timelineKey];
				// Results follow log order, not the order of changeIds, and ids that are not found
				// are skipped.
				return Task.FromResult(new TimelineChanges(Snapshot(timeline), timeline.GetChanges().Where(c => changeIds.Contains(c.ChangeId)).ToArray()));
			}
		}

		public Task<Change> GetLastChangeByEntityKeyAsync(string timelineKey, EntityType entityType, string entityKey, CancellationToken cancellationToken)
		{
			// Entity types compare by reference. The last match in public-then-private order wins,
			// which may be a delete, since deletes also carry the key; the result is null when
			// nothing matches.
			lock (_timelines)
				return Task.FromResult(_timelines[timelineKey].GetChanges().LastOrDefault(c => c.EntityType == entityType && c.NewValues.GetValueOrDefault<string>("key") == entityKey));
		}

		public Task<Timeline> AddChangesAsync(Timeline timeline, IEnumerable<Change> changes, RandomSequence expectedLastChangeId, SystemEnvironment environment, bool privateChangeLog, CancellationToken cancellationToken)
		{
			var newChanges = changes.ToList();
			return SaveAsync(timeline.TimelineKey, stored =>
			{
				// When no expected id is given, it comes from the caller's snapshot, for the log
				// the changes are going into.
				var expected = expectedLastChangeId ?? (privateChangeLog ? timeline.GetLastChangeId() : timeline.PublicChangeLog.GetLastChangeId());
				// The private log continues the public one, so when there is no private log, the
				// public log's last id is where the private side ends.
				var lastChangeId = privateChangeLog ? stored.PrivateChangeLog?.GetLastChangeId() ?? stored.PublicChangeLog.GetLastChangeId() : stored.PublicChangeLog.GetLastChangeId();
				// Thrown inside SaveAsync before anything is modified or saved. SaveAsync is not
				// async, so the exception comes from the call itself rather than through the
				// returned task.
				if (!Equals(expected, lastChangeId))
					throw new DBConcurrencyException($"Timeline {timeline.TimelineKey}: last change id is {lastChangeId}, expected {expected}.");
				if (privateChangeLog)
				{
					// A new private log starts where the public log ends.
					stored.PrivateChangeLog ??= new StoredChangeLog { ContinuesFrom = stored.PublicChangeLog.GetLastChangeId() };
					stored.PrivateChangeLog.Changes.AddRange(newChanges);
					return;
				}
				stored.PublicChangeLog.Changes.AddRange(newChanges);
				var priv = stored.PrivateChangeLog;
				// Changes that are now published are removed from the private log by id; if none
				// matched, nothing else happens.
				if (priv == null || priv.Changes.RemoveAll(c => newChanges.Any(n => n.ChangeId.Equals(c.ChangeId))) == 0)
					return;
				// What is left of the private log continues from the public log's new end; its
				// indexes are built again.
				priv.ContinuesFrom = stored.PublicChangeLog.GetLastChangeId();
				// For example, a private log of A, B, C with A and B published leaves C,
				// continuing from B.
				priv.Indexes.Clear();
				if (priv.Changes.Count == 0)
					stored.PrivateChangeLog = null;
			});
		}

		public Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken = default)
		{
			// Without a key, a new Guid in N format (32 hex digits) is used.
			var stored = new StoredTimeline
			{
				TimelineKey = createTimeline.TimelineKey ?? Guid.NewGuid().ToString("N"),
				SchemaId = createTimeline.SchemaName,
				OwnerId = createTimeline.OwnerId,
				SystemId = createTimeline.SystemId,
			};
			// The initial changes are the device's own, so they wait in the private log for sync.
			var changes = createTimeline.Changes.ToList();
			// With no initial changes there is no private log, and the public log starts empty.
			if (changes.Count > 0)
				stored.PrivateChangeLog = new StoredChangeLog { Changes = changes };
			// Dictionary.Add throws ArgumentException when the key already exists, before anything
			// is saved.
			lock (_timelines)
				_timelines.Add(stored.TimelineKey, stored);
			// The empty change still saves the file and raises the saved event for the new
			// timeline.
			return SaveAsync(stored.TimelineKey, _ => { });
		}

		public Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken = default)
		{
			lock (_timelines)
			{
				// Removing an unknown key does nothing, yet the file is still rewritten and a
				// deleted event still raised.
				_timelines.Remove(timelineKey);
				Save();
			}
			_saved.OnNext(new TimelineSavedEvent(null));
			return Task.CompletedTask;
		}

		/// <summary>
		/// Brings the named index of the change log up to the sequence with apply(entries, change)
		/// for each change after the sequence it is built to; nothing when the log is gone.
		/// </summary>
		internal void UpdateIndex(string changeLogKey, string indexName, int sequence, Action<Dictionary<string, string>, Change> apply)
		{
			lock (_timelines)
			{
				// changeLogKey is "<timelineKey>/public" or "<timelineKey>/private", and the first
				// timeline matching either form supplies the log.
				var log = _timelines.Values.Select(t => t.TimelineKey + "/public" == changeLogKey ? t.PublicChangeLog : t.TimelineKey + "/private" == changeLogKey ? t.PrivateChangeLog : null).FirstOrDefault(l => l != null);
				if (log == null)
					return;
				var index = log.Indexes.FirstOrDefault(i => i.Name == indexName);
				// A new index starts at sequence 0 with no entries.
				if (index == null)
					log.Indexes.Add(index = new ChangeLogIndex { Name = indexName });
				// Indexes never move back: a sequence at or below the current one changes nothing.
				if (sequence <= index.Sequence)
					return;
				// Applies the changes whose sequence lies in (index.Sequence, sequence], so an
				// index at 10 brought to 15 takes changes 11 through 15.
				log.Changes.Where(c => c.ChangeId.Sequence > index.Sequence && c.ChangeId.Sequence <= sequence).Each(c => apply(index.Entries, c));
				index.Sequence = sequence;
				Save();
			}
		}

		/// <summary>
		/// The change runs under the lock, followed by the save and the snapshot; an exception from
		/// the change skips the save and the event.
		/// </summary>
		private Task<Timeline> SaveAsync(string timelineKey, Action<StoredTimeline> change)
		{
			Timeline timeline;
			lock (_timelines)
			{
				var stored = _timelines[timelineKey];
				change(stored);
				Save();
				timeline = Snapshot(stored);
			}
			// Raised outside the lock, so subscribers run without holding it.
			_saved.OnNext(new TimelineSavedEvent(timeline));
			return Task.FromResult(timeline);
		}

		/// <summary>
		/// Every call rewrites the file with all timelines, and callers always hold the lock.
		/// </summary>
		private void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(_timelines.Values, GlobalAppSettings.JsonOptions));

		/// <summary>
		/// The schema is resolved from SchemaId through ChangeLogSchemas.Get, and the change logs
		/// are reduced to their ranges.
		/// </summary>
		private static Timeline Snapshot(StoredTimeline stored) => new Timeline
		{
			TimelineKey = stored.TimelineKey,
			SchemaId = stored.SchemaId,
			Encrypted = stored.Encrypted,
			Schema = ChangeLogSchemas.Get(stored.SchemaId),
			OwnerId = stored.OwnerId,
			SystemId = stored.SystemId,
			PublicChangeLog = stored.PublicChangeLog.Snapshot(),
			PrivateChangeLog = stored.PrivateChangeLog?.Snapshot(),
		};

		private class StoredTimeline
		{
			public string TimelineKey { get; set; }

			public string SchemaId { get; set; }

			public bool Encrypted { get; set; }

			public string OwnerId { get; set; }

			public string SystemId { get; set; }

			public StoredChangeLog PublicChangeLog { get; set; } = new StoredChangeLog();

			public StoredChangeLog PrivateChangeLog { get; set; }

			/// <summary>
			/// Public changes come first, then private ones, which is the order the change lookups
			/// above rely on.
			/// </summary>
			public IEnumerable<Change> GetChanges() => PublicChangeLog.Changes.Concat(PrivateChangeLog?.Changes ?? Enumerable.Empty<Change>());
		}

		private class StoredChangeLog
		{
			public RandomSequence ContinuesFrom { get; set; }

			public List<Change> Changes { get; set; } = new List<Change>();

			public List<ChangeLogIndex> Indexes { get; set; } = new List<ChangeLogIndex>();

			/// <summary>
			/// An empty log ends where it continues from; a fresh public log has no ContinuesFrom,
			/// so it gives null.
			/// </summary>
			public RandomSequence GetLastChangeId() => Changes.LastOrDefault()?.ChangeId ?? ContinuesFrom;

			/// <summary>
			/// Only the first and last change ids are exposed, and the range is null when the log
			/// is empty.
			/// </summary>
			public ChangeLog Snapshot() => new ChangeLog
			{
				ContinuesFrom = ContinuesFrom,
				CommitedRange = Changes.Count == 0 ? null : new ChangeRange { From = Changes[0].ChangeId, To = Changes[^1].ChangeId },
			};
		}

		private class ChangeLogIndex
		{
			public string Name { get; set; }

			/// <summary>
			/// The highest change sequence already folded into Entries.
			/// </summary>
			public int Sequence { get; set; }

			public Dictionary<string, string> Entries { get; set; } = new Dictionary<string, string>();
		}
	}
}
