/*
 * Exercises the timeline store's data file directly: index upkeep after startup, paging of changes
 * across the public and private change logs, and lock timeouts in TimelineLockService. Each test
 * uses a fresh temporary data folder, deleted on dispose. Groups makes consecutive group-creation
 * changes after a given id, and WaitForIndexesAsync polls timelines.json until a condition on its
 * change logs holds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.App;
using ManicTime.Client.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared;
using Xunit;

namespace ManicTime.Client.Tests
{
	public class TimelineStoreTests : IDisposable
	{
		private readonly string _dataFolder = Directory.CreateTempSubdirectory().FullName;

		public void Dispose() => Directory.Delete(_dataFolder, true);

		[Fact]
		public async Task IndexUpkeepBuildsEveryChangeLogsIndexesToItsCommittedSequenceAndFollowsSaves()
		{
			// Two timelines, one with a private change log, in the data file before the start.
			var store = new TimelineService(new GlobalAppSettings(_dataFolder));
			var apps = await store.CreateTimelineAsync(new CreateTimeline { SchemaName = ChangeLogSchemas.Application.Type.Name });
			// The false argument appends to the public log, which the private-append steps below
			// (true) differ from.
			apps = await store.AddChangesAsync(apps, Groups(null, 3), null, null, false, default);
			var docs = await store.CreateTimelineAsync(new CreateTimeline { SchemaName = ChangeLogSchemas.Document.Type.Name });
			docs = await store.AddChangesAsync(docs, Groups(null, 2), null, null, false, default);
			// Two more changes after docs' last id go to a private log. That gives three change
			// logs in all: apps public, docs public and docs private.
			await store.AddChangesAsync(docs, Groups(docs.GetLastChangeId(), 2), null, null, true, default);

			using var container = ClientContainer.Build(_dataFolder);
			var startup = container.Resolve<ClientTimelineIndexUpdateStartupService>();
			await startup.StartAsync(default);
			try
			{
				// Waits until all three logs exist and every index of each one has reached that
				// log's last change sequence.
				var logs = await WaitForIndexesAsync(logs => logs.Count == 3 && logs.Values.All(BuiltToLastChange));
				// The first index of the apps public log has one entry per group change, so three.
				Assert.Equal(3, logs[apps.PublicChangeLogKey].GetProperty("indexes")[0].GetProperty("entries").EnumerateObject().Count());

				// Saves through the container's own service, showing that upkeep also follows
				// saves made after startup.
				await container.Resolve<ITimelineService>().AddChangesAsync(apps, Groups(apps.GetLastChangeId(), 1), null, null, false, default);
				await WaitForIndexesAsync(logs => BuiltToLastChange(logs[apps.PublicChangeLogKey]));
			}
			finally
			{
				// Stops the upkeep in finally so that a failed assertion does not leave it running
				// while the folder is deleted.
				await startup.StopAsync(default);
			}
		}

		[Fact]
		public async Task ChangesArePagedAfterAChangeIdAcrossThePublicAndPrivateLogs()
		{
			var store = new TimelineService(new GlobalAppSettings(_dataFolder));
			var created = await store.CreateTimelineAsync(new CreateTimeline { SchemaName = ChangeLogSchemas.Application.Type.Name, Changes = Groups(null, 2) });
			// The two changes given at creation come back as sequences 1 and 2.
			var changes = (await store.GetNewChangesAsync(created.TimelineKey, null, 10, default)).Changes;

			// Publishing the first private change moves it to the public log; the private log
			// continues from it.
			var timeline = await store.AddChangesAsync(created, changes.Take(1), null, null, false, default);
			// After change 1 is published, the public log is committed up to it, and the private
			// log continues from it, starting at change 2.
			Assert.Equal(changes[0].ChangeId, timeline.PublicChangeLog.CommitedRange.To);
			Assert.Equal(changes[0].ChangeId, timeline.PrivateChangeLog.ContinuesFrom);
			Assert.Equal(changes[1].ChangeId, timeline.PrivateChangeLog.CommitedRange.From);

			// A private append expecting another last change id is refused.
			await Assert.ThrowsAsync<DBConcurrencyException>(() => store.AddChangesAsync(timeline, Groups(null, 1), changes[0].ChangeId, null, true, default));
			// Three private changes after change 2 give sequences 3 to 5.
			timeline = await store.AddChangesAsync(timeline, Groups(timeline.GetLastChangeId(), 3), null, null, true, default);

			// Read back from the data file: pages after a change id, across the two logs.
			store = new TimelineService(new GlobalAppSettings(_dataFolder));
			var all = (await store.GetNewChangesAsync(timeline.TimelineKey, null, 10, default)).Changes;
			Assert.Equal(new[] { 1, 2, 3, 4, 5 }, all.Select(c => c.ChangeId.Sequence));
			// Paging after change 1 with a maximum of 2 gives sequences 2 and 3. The returned
			// timeline still reports 5 as its last change.
			var page = await store.GetNewChangesAsync(timeline.TimelineKey, all[0].ChangeId, 2, default);
			Assert.Equal(new[] { 2, 3 }, page.Changes.Select(c => c.ChangeId.Sequence));
			Assert.Equal(all[4].ChangeId, page.Timeline.GetLastChangeId());
			// After change 4 only change 5 remains, so the page holds one change even though up to
			// 2 are allowed.
			Assert.Single((await store.GetNewChangesAsync(timeline.TimelineKey, all[3].ChangeId, 2, default)).Changes);

			// Publishing the rest ends the private log.
			timeline = await store.AddChangesAsync(timeline, all.Skip(1), null, null, false, default);
			Assert.Null(timeline.PrivateChangeLog);
			Assert.Equal(all[4].ChangeId, timeline.GetLastChangeId());
		}

		[Fact]
		public async Task ALockNotHadWithinTheTimeoutThrowsAndReleasesTheLocksTaken()
		{
			var store = new TimelineService(new GlobalAppSettings(_dataFolder));
			// Locked in key order: "a" is taken before "b" times out.
			var a = await store.CreateTimelineAsync(new CreateTimeline { TimelineKey = "a", SchemaName = ChangeLogSchemas.Application.Type.Name });
			var b = await store.CreateTimelineAsync(new CreateTimeline { TimelineKey = "b", SchemaName = ChangeLogSchemas.Document.Type.Name });
			var locks = new TimelineLockService(store);
			var timeout = TimeSpan.FromMilliseconds(200);

			// Holds b for the whole block. Locking a and b then takes a first and times out on b.
			// Locking a alone then succeeds, which shows the failed call released a.
			using (await locks.LockAndGetTimelinesForUpdateAsync(new[] { b.TimelineKey }, timeout, default))
			{
				await Assert.ThrowsAsync<TimeoutException>(() => locks.LockAndGetTimelinesForUpdateAsync(new[] { a.TimelineKey, b.TimelineKey }, timeout, default));
				using (var locked = await locks.LockAndGetTimelinesForUpdateAsync(new[] { a.TimelineKey }, timeout, default))
					Assert.Equal(a.TimelineKey, locked.Timelines.Single().TimelineKey);
			}
		}

		/// <summary>
		/// Builds count changes, each with the next id after afterChangeId, and uses the id's
		/// sequence as the entity id and in the key. For example, starting from null with count 2
		/// gives sequences 1 and 2, with keys "g1" and "g2".
		/// </summary>
		private static Change[] Groups(RandomSequence afterChangeId, int count)
		{
			var changeId = afterChangeId;
			return Enumerable.Range(0, count).Select(_ =>
			{
				// The lambda moves the captured id forward each time, and ToArray runs it exactly
				// once, in order.
				changeId = changeId.Next();
				return new Change { ChangeId = changeId, EntityType = EntityTypes.Group, EntityId = changeId.Sequence, ChangeType = ChangeType.CreateNew, NewValues = new EntityValues(new KeyValuePair<string, object>("key", "g" + changeId.Sequence)) };
			}).ToArray();
		}

		private static bool BuiltToLastChange(JsonElement log)
		{
			// True only when the log has at least one index and every index is at the sequence of
			// the log's last change.
			var last = log.GetProperty("changes").EnumerateArray().Last().GetProperty("changeId").GetProperty("sequence").GetInt32();
			var indexes = log.GetProperty("indexes").EnumerateArray().ToArray();
			return indexes.Length > 0 && indexes.All(i => i.GetProperty("sequence").GetInt32() == last);
		}

		/// <summary>
		/// The data file's change logs by change-log key, once they satisfy the condition.
		/// </summary>
		private async Task<Dictionary<string, JsonElement>> WaitForIndexesAsync(Func<Dictionary<string, JsonElement>, bool> condition)
		{
			// Polls every 250 ms and fails the test after about 15 s.
			for (var wait = 0; ; wait += 250)
			{
				try
				{
					// Keys each change log as timelineKey/public or timelineKey/private. A log
					// that is not a JSON object, such as a missing private log, is dropped.
					var logs = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dataFolder, "timelines.json"))).RootElement.EnumerateArray()
						.SelectMany(t => new[] { "public", "private" }.Select(log => KeyValuePair.Create(t.GetProperty("timelineKey").GetString() + "/" + log, t.GetProperty(log + "ChangeLog"))))
						.Where(l => l.Value.ValueKind == JsonValueKind.Object).ToDictionary(l => l.Key, l => l.Value);
					if (condition(logs))
						return logs;
				}
				catch (Exception e) when (e is IOException || e is JsonException)
				{
				}
				Assert.True(wait < 15000, "Indexes not built in time.");
				await Task.Delay(250);
			}
		}
	}
}
