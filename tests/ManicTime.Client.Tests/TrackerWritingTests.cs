/*
 * Tests that turn text lines into tracker events, write them through the local store writer, and
 * check the resulting timelines, change logs, commits and log files. StartWriter builds a client
 * container over a per-test data folder and replaces the timeline service with
 * FlakyTimelineService, which throws queued exceptions for a chosen schema. FlushAsync feeds
 * timestamped lines to the line tracker of the newest container and then flushes with no delay.
 * ChangesAsync and ActivitiesAsync read the store back into short strings for the assertions, and
 * Dispose frees every container and then the folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using EventTrackerStub;
using ManicTime.Client.App;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using ManicTime.Client.Tracker.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Shared.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Xunit;

namespace ManicTime.Client.Tests
{
	public class TrackerWritingTests : IDisposable
	{
		/// <summary>
		/// Schema type names, used both to find a timeline among GetTimelinesAsync results and as
		/// the TimelineType of commands and changes.
		/// </summary>
		private static readonly string Apps = ChangeLogSchemas.Application.Type.Name, Docs = ChangeLogSchemas.Document.Type.Name;
		private readonly string _dataFolder = StartupTests.NewDataFolder();
		private readonly List<IContainer> _containers = new List<IContainer>();
		/// <summary>
		/// Assigned by the registration lambda in StartWriter when a container creates the service,
		/// so it refers to the wrapper that container resolved.
		/// </summary>
		private FlakyTimelineService _store;

		public void Dispose()
		{
			// Containers are disposed before the recursive delete, so the folder goes only after
			// everything they built has been released.
			_containers.ForEach(c => c.Dispose());
			Directory.Delete(_dataFolder, true);
		}

		[Fact]
		public async Task TrackerEventsBecomeActivitiesInTheTrackerTimelinesOnEveryFlush()
		{
			var writer = StartWriter();
			var commits = new List<LocalStoreCommit>();
			using (writer.ObserveCommits().Subscribe(commits.Add))
			{
				// Notepad runs 09:00–09:05 and is ended by Firefox, whose URL also opens an
				// activity in the documents timeline.
				await FlushAsync(writer, "09:00 app Notepad | notes.txt", "09:05 app Firefox | Example | https://example.com | WebSite");
				// The 09:08 Notepad event ends Firefox at 09:08 and starts a second Notepad
				// activity in the same flush.
				await FlushAsync(writer, "09:07 continue", "09:08 app Notepad | todo.txt");
				// The discard removes the Notepad activity begun at 09:08, which was stored by the
				// previous flush, so a delete is written.
				await FlushAsync(writer, "09:09 discard");
				// Stopping inside the using keeps the subscription alive for any commit made while
				// stopping.
				await writer.StopAsync(default);
			}

			Assert.Equal(new[] { Apps, "ManicTime/ComputerUsage", Docs }, (await _store.GetTimelinesAsync()).Select(t => t.Schema.Type.Name).OrderBy(n => n));
			// One string per activity in order of first change: Notepad ended by Firefox, Firefox
			// ended at 09:08, and the discarded second Notepad activity.
			Assert.Equal(new[] { "notepad 09:00-09:05", "firefox 09:05-09:08", "deleted" }, await ActivitiesAsync(Apps));
			Assert.Equal(new[] { "https://example.com 09:05-09:08" }, await ActivitiesAsync(Docs));
			var docsGroup = (await ChangesAsync(Docs)).Single(c => c.EntityType == EntityTypes.Group && c.NewValues.GetValue<string>("key") == "https://example.com");
			Assert.Equal(2, docsGroup.NewValues.GetValue<int>("folderId"));
			// Notepad is used twice but yields a single group change, so a group with an existing
			// key is reused.
			Assert.Single(await ChangesAsync(Apps), c => c.EntityType == EntityTypes.Group && c.NewValues.GetValue<string>("key") == "notepad");
			Assert.Contains(commits, c => c.StoredActivities.Any(a => a.GroupKey == "firefox" && a.End == Time("09:08")));
			Assert.Contains(commits, c => c.DeletedActivities.Any(a => a.TimelineType == Apps));

			var log = File.ReadAllLines(Path.Combine(_dataFolder, "logs", "ManicTimeLocalStore.log"));
			Assert.EndsWith("started.", log.First());
			// One batch log line per flush, three in all.
			Assert.Equal(3, log.Count(l => l.Contains("Command batch created")));
			Assert.EndsWith("stopped.", log.Last());
		}

		[Fact]
		public void EventsBecomeCreateUpdateAndDeleteCommandsFoldedWithinABatch()
		{
			var generator = new AggregateTimelineCommandGenerator();
			// The generator is shared across calls while each call gets a fresh batch, so
			// activities from earlier calls count as existing; commands of all timelines are
			// flattened.
			object[] Apply(params TrackerEvent[] events) => generator.Apply(events, new LocalStoreBatch()).Commands.SelectMany(kv => kv.Value).ToArray();

			// An application with a document: one activity in each timeline, ended by the next event.
			var creates = Apply(new ApplicationActivated { Time = Time("09:00"), Application = "Word", Document = "a.docx" }, new ActivityContinued { Time = Time("09:01") }).Cast<CreateActivity>().ToArray();
			Assert.Equal(new[] { Apps, Docs }, creates.Select(c => c.TimelineDetails.Single().TimelineType));
			Assert.All(creates, c => Assert.Equal((Time("09:00"), Time("09:01")), (c.Start.Value, c.End.Value)));
			// The document activity's group is of type "File".
			Assert.Equal("File", creates[1].TimelineDetails[0].Group.GroupType);

			// Activities created in earlier batches get one update each.
			var updates = Apply(new ActivityContinued { Time = Time("09:02") }, new ActivityContinued { Time = Time("09:03") }).Cast<UpdateActivity>().ToArray();
			// The two continues in one batch fold into a single update per activity, ending at the
			// later time, 09:03.
			Assert.Equal(creates.Select(c => c.Key), updates.Select(u => u.ActivityKey));
			Assert.All(updates, u => Assert.Equal((Time("09:00"), Time("09:03")), (u.Start.Value, u.End.Value)));

			// A discarded activity is deleted, and its update in the batch dropped; one created in the same batch only disappears.
			var deletes = Apply(new ActivityContinued { Time = Time("09:04") }, new ActivityDiscarded { Time = Time("09:05") });
			// Only deletes remain: the 09:04 update is dropped because the same batch discards the
			// activity.
			Assert.Equal(creates.Select(c => c.Key), deletes.Cast<DeleteActivity>().Select(d => d.ActivityKey));
			// Created and discarded in the same batch, so no command is produced at all.
			Assert.Empty(Apply(new ApplicationActivated { Time = Time("09:06"), Application = "Word" }, new ActivityDiscarded { Time = Time("09:07") }));
			// Nothing is active after the discard, so a continue yields no command.
			Assert.Empty(Apply(new ActivityContinued { Time = Time("09:08") }));
		}

		[Fact]
		public async Task AFailedCommitIsCommittedAgainWithoutWritingTheCommittedTimelinesTwice()
		{
			var writer = StartWriter();
			// The next AddChangesAsync call for the documents timeline throws; the applications
			// timeline is unaffected.
			_store.Failures.Enqueue((Docs, new IOException("disk full")));
			await Assert.ThrowsAsync<IOException>(() => FlushAsync(writer, "09:00 app Word | Report | a.docx"));
			// The applications timeline was written before the failure and stays written.
			Assert.Equal(new[] { "word 09:00-09:00" }, await ActivitiesAsync(Apps));
			Assert.Empty(await ActivitiesAsync(Docs));

			await writer.ClearCommittedAsync();
			// The second call proves a completed commit leaves nothing behind: the applications
			// timeline still holds just one activity change.
			await writer.ClearCommittedAsync();
			Assert.Single(await ChangesAsync(Apps), c => c.EntityType == EntityTypes.Activity);
			Assert.Equal(new[] { "a.docx 09:00-09:00" }, await ActivitiesAsync(Docs));

			// A committed flush leaves nothing to commit again.
			var changeCount = (await ChangesAsync(Apps)).Count;
			await FlushAsync(writer, "09:01 continue");
			await writer.ClearCommittedAsync();
			// A plain continue after a clean commit adds exactly one change, its update, so
			// earlier changes are not written again.
			Assert.Equal(changeCount + 1, (await ChangesAsync(Apps)).Count);
		}

		[Fact]
		public async Task ATimerFlushWhoseCommitFailedIsCommittedByTheNextFlush()
		{
			var settings = Path.Combine(_dataFolder, "settings.json");
			// Shortens the configured flush interval from 60 to 1 so the writer's own timer
			// flushes during the polling loop below; StartWriter runs after this edit.
			File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"tracking.localStore.flushInterval\": 60", "\"tracking.localStore.flushInterval\": 1"));
			await StartWriter().FlushAsync(TimeSpan.Zero, default);
			var service = _containers.Last().Resolve<SystemEventTrackingService>();
			await service.StartAsync(default);
			_store.Failures.Enqueue((Docs, new IOException("disk full")));
			// A full timestamp is given here because the line bypasses FlushAsync.
			await _containers.Last().Resolve<LineEventTracker>().RunAsync(new StringReader("2025-03-01T09:00:00+01:00 app Word | Report | a.docx"));
			// Polls up to 100 times at 100 ms, about ten seconds, until a later timer flush has
			// committed the documents activity.
			for (var i = 0; i < 100 && (await ActivitiesAsync(Docs)).Length == 0; i++)
				await Task.Delay(100);
			await service.StopAsync(default);

			// The queued failure was consumed, so the first commit really failed before the retry
			// succeeded.
			Assert.Empty(_store.Failures);
			Assert.Equal(new[] { "a.docx 09:00-09:00" }, await ActivitiesAsync(Docs));
		}

		[Fact]
		public async Task AnActivityCreatedInTwoTimelinesGetsItsItemAndUpdatesInItsOwnTimelineOnly()
		{
			StartWriter();
			var generator = _containers.Last().Resolve<LocalStoreChangeGenerator>();
			var create = new CreateActivity { Key = Guid.NewGuid(), Start = Time("09:00"), End = Time("09:00") };
			// The item's results carry a 09:00–09:30 interval serialised as bytes, later than the
			// command's own 09:00–09:00.
			var results = new EntityValues(new KeyValuePair<string, object>(ActivityTimeInterval.FieldName, new TimeInterval(Time("09:00"), Time("09:30")).ToByteArray()));
			create.TimelineDetails.Add(new TimelineDetails { TimelineType = Apps });
			// Only the documents detail has an item, so only that timeline should get item
			// changes.
			create.TimelineDetails.Add(new TimelineDetails { TimelineType = Docs, Items = { new TimelineItem { ItemType = EntityTypes.ActivityItem, Key = "a.docx", Name = "a.docx", ResultingValues = results } } });
			LocalStoreChangeGeneratorTimelineState[] states;
			// The timeline lock is held just while the changes are built and released by the
			// using.
			using (var timelineLock = await generator.LockAndGetTimelinesForUpdateAsync(default))
				states = await generator.CreateChangesByTimelineKeyAsync(timelineLock.Timelines, TimelineCommandType.Activity, new object[] { create }, default);
			var timelines = await _store.GetTimelinesAsync();
			// Maps a schema name to its timeline key, then to the generator state for that key.
			Change[] Changes(string schemaName) => states.Single(s => s.TimelineKey == timelines.Single(t => t.Schema.Type.Name == schemaName).TimelineKey).Changes;

			Assert.Equal(new[] { ChangeType.CreateNew }, Changes(Apps).Where(c => c.EntityType == EntityTypes.Activity).Select(c => c.ChangeType));
			// The Documents activity: created, updated to its item's results, then the final update.
			var docs = Changes(Docs);
			var activity = docs.Where(c => c.EntityType == EntityTypes.Activity).ToArray();
			Assert.Equal(new[] { ChangeType.CreateNew, ChangeType.Update, ChangeType.Update }, activity.Select(c => c.ChangeType));
			Assert.All(activity, c => Assert.Equal((Docs, activity[0].EntityId), (c.TimelineType, c.EntityId)));
			// The final update carries the item's end, 09:30, not the command's 09:00.
			Assert.Equal(Time("09:30"), activity.Last().NewValues.GetActivityTimeInterval().End);
			Assert.Single(docs, c => c.EntityType == EntityTypes.ActivityItem);
			// No change id is repeated within the documents timeline.
			Assert.Equal(docs.Length, docs.Select(c => c.ChangeId).Distinct().Count());
		}

		[Fact]
		public async Task AConcurrencyConflictIsRetriedOnceAndASecondOneFailsTheFlush()
		{
			var writer = StartWriter();
			// One conflict: the commit is retried once and the retry succeeds, so the activity is
			// stored.
			_store.Failures.Enqueue((Apps, new DBConcurrencyException()));
			await FlushAsync(writer, "09:00 app Word");
			Assert.Equal(new[] { "word 09:00-09:00" }, await ActivitiesAsync(Apps));

			_store.Failures.Enqueue((Apps, new DBConcurrencyException()));
			_store.Failures.Enqueue((Apps, new DBConcurrencyException()));
			// Two conflicts: the retry fails as well, the exception reaches the caller, and the
			// stored activity keeps its 09:00 end.
			await Assert.ThrowsAsync<DBConcurrencyException>(() => FlushAsync(writer, "09:02 continue"));
			Assert.Equal(new[] { "word 09:00-09:00" }, await ActivitiesAsync(Apps));
		}

		[Fact]
		public async Task TheLocalStoreLogKeepsOneOlderFileWhenItReachesItsMaximumSize()
		{
			var settings = Path.Combine(_dataFolder, "settings.json");
			// Replaces the size limit 1048576 with 400 so two small flushes are enough to roll the
			// log over.
			File.WriteAllText(settings, File.ReadAllText(settings).Replace("1048576", "400"));
			var writer = StartWriter();
			await FlushAsync(writer, "09:00 app Word");
			await FlushAsync(writer, "09:01 app Excel");
			await writer.StopAsync(default);

			var logs = Path.Combine(_dataFolder, "logs");
			// Exactly one older file is kept beside the current one.
			Assert.Equal(new[] { "ManicTimeLocalStore.log", "ManicTimeLocalStore.log.1" }, Directory.GetFiles(logs).Select(Path.GetFileName).OrderBy(n => n));
			Assert.Contains("Excel", File.ReadAllText(Path.Combine(logs, "ManicTimeLocalStore.log.1")));
			// Split with a limit of 5 leaves the message text as the fifth part, after the first
			// four space-separated fields; the current file holds only the stop line.
			Assert.Equal(new[] { "Local store stopped." }, File.ReadAllLines(Path.Combine(logs, "ManicTimeLocalStore.log")).Select(l => l.Split(' ', 5)[4]));
		}

		private LocalStoreTimelineWriter StartWriter()
		{
			// The wrapper is a single instance around the real TimelineService and is registered
			// as ITimelineService, so the writer goes through it.
			var container = ClientContainer.Build(_dataFolder, b => b.Register(c => _store = new FlakyTimelineService(c.Resolve<TimelineService>())).As<ITimelineService>().SingleInstance());
			_containers.Add(container);
			var writer = container.Resolve<LocalStoreTimelineWriter>();
			writer.Start(true);
			return writer;
		}

		private async Task FlushAsync(LocalStoreTimelineWriter writer, params string[] lines)
		{
			var tracker = _containers.Last().Resolve<LineEventTracker>();
			// Each line starts with "HH:mm", which becomes a full timestamp with the same date and
			// +01:00 offset as Time; "09:00 app Word" keeps " app Word" after the seconds and
			// offset.
			await tracker.RunAsync(new StringReader(string.Join("\n", lines.Select(l => "2025-03-01T" + l.Substring(0, 5) + ":00+01:00" + l.Substring(5)))));
			await writer.FlushAsync(TimeSpan.Zero, default);
		}

		/// <summary>
		/// Uses the same date and offset as FlushAsync so expected values match the stored times.
		/// </summary>
		private static DateTimeOffset Time(string time) => DateTimeOffset.Parse($"2025-03-01T{time}:00+01:00");

		private async Task<IReadOnlyList<Change>> ChangesAsync(string schemaName)
		{
			var timeline = (await _store.GetTimelinesAsync()).Single(t => t.Schema.Type.Name == schemaName);
			// A null afterChangeId reads from the start of the change log, up to 1000 changes.
			return (await _store.GetNewChangesAsync(timeline.TimelineKey, null, 1000, default)).Changes;
		}

		/// <summary>
		/// Each activity's last change: "GROUP_KEY HH:mm-HH:mm", or "deleted".
		/// </summary>
		private async Task<string[]> ActivitiesAsync(string schemaName)
		{
			var changes = await ChangesAsync(schemaName);
			// Maps each group's entity id to its key, so an activity's groupId can be shown by
			// key; ToDictionary throws if a group entity id repeats.
			var groupKeys = changes.Where(c => c.EntityType == EntityTypes.Group).ToDictionary(c => c.EntityId, c => c.NewValues.GetValue<string>("key"));
			// GroupBy keeps first-appearance order, and Last picks each activity's latest change,
			// which is either a delete or a value with group key and interval.
			return changes.Where(c => c.EntityType == EntityTypes.Activity).GroupBy(c => c.EntityId).Select(g => g.Last())
				.Select(c => c.ChangeType == ChangeType.Delete ? "deleted" : $"{groupKeys[c.NewValues.GetValue<int>("groupId")]} {c.NewValues.GetActivityTimeInterval().Start:HH:mm}-{c.NewValues.GetActivityTimeInterval().End:HH:mm}")
				.ToArray();
		}

		/// <summary>
		/// The store, failing the next changes added to a timeline of the queued schema.
		/// </summary>
		private class FlakyTimelineService : ITimelineService
		{
			private readonly ITimelineService _store;

			public FlakyTimelineService(ITimelineService store) => _store = store;

			/// <summary>
			/// Entries are consumed in order; only the head is checked against each call.
			/// </summary>
			public Queue<(string SchemaName, Exception Exception)> Failures { get; } = new Queue<(string, Exception)>();

			public Task<Timeline> AddChangesAsync(Timeline timeline, IEnumerable<Change> changes, RandomSequence expectedLastChangeId, SystemEnvironment environment, bool privateChangeLog, CancellationToken cancellationToken)
			{
				// A call for another schema passes through and leaves the head queued for a later
				// matching call.
				if (Failures.Count > 0 && Failures.Peek().SchemaName == timeline.Schema.Type.Name)
					throw Failures.Dequeue().Exception;
				return _store.AddChangesAsync(timeline, changes, expectedLastChangeId, environment, privateChangeLog, cancellationToken);
			}

			public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default) => _store.GetTimelinesAsync(cancellationToken);

			public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default) => _store.GetTimelineAsync(timelineKey, cancellationToken);

			public Task<LocalStoreTimeline[]> GetLocalStoreTimelinesAsync(CancellationToken cancellationToken = default) => _store.GetLocalStoreTimelinesAsync(cancellationToken);

			public Task<TimelineChanges> GetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken) => _store.GetNewChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken);

			public Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken) => _store.GetChangesAsync(timelineKey, changeIds, cancellationToken);

			public Task<Change> GetLastChangeByEntityKeyAsync(string timelineKey, EntityType entityType, string entityKey, CancellationToken cancellationToken) => _store.GetLastChangeByEntityKeyAsync(timelineKey, entityType, entityKey, cancellationToken);

			public Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken = default) => _store.CreateTimelineAsync(createTimeline, cancellationToken);

			public Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken = default) => _store.DeleteTimelineAsync(timelineKey, cancellationToken);
		}
	}
}
