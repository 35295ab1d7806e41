/*
 * Drives timeline synchronization between client containers. Each client has its own data folder,
 * and its settings point at one SyncServer shared on a free loopback port. SyncAsync builds the
 * remote, local and handler parts with the factory and hands them to
 * TimelineSynchronizationService. With Device as home, a locally made timeline is uploaded as the
 * master; with Server as home, the local copy is a replica of the server's. Local and server
 * changes are compared as JSON strings. All clients and then the server are disposed with the test
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.App;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using ManicTime.Shared.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared;
using SyncServerStub;
using Xunit;

namespace ManicTime.Client.Tests
{
	/// <summary>
	/// Timeline sync through the factory's parts against the sync server stand-in; it starts
	/// behind the license check, at TimelineSynchronizationService.
	/// </summary>
	public class TimelineSynchronizationTests : IDisposable
	{
		private const string Schema = "ManicTime/Applications";
		private readonly int _port;
		private readonly SyncServer _server;
		/// <summary>
		/// Every client built by Client() is tracked here so that Dispose can release it.
		/// </summary>
		private readonly List<IContainer> _clients = new List<IContainer>();

		public TimelineSynchronizationTests()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			_port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			_server = new SyncServer(_port, null);
		}

		public void Dispose()
		{
			// Clients are disposed before the server they talk to.
			_clients.ForEach(c => c.Dispose());
			_server.Dispose();
		}

		[Fact]
		public async Task DeviceTimelineIsUploadedAndReachesSecondDataFolderAsReplica()
		{
			var a = Client();
			var key = await AddChangesAsync(a, null, 3);
			// Device sync publishes all three private changes. Afterwards the timeline has no
			// private log left.
			await SyncAsync(a, TimelineHome.Device, key);

			var changes = await LocalChangesAsync(a, key);
			Assert.Equal(3, changes.Length);
			Assert.Equal(changes, await ServerChangesAsync(a, key));
			Assert.Null((await a.Resolve<ITimelineService>().GetTimelineAsync(key)).PrivateChangeLog);

			var b = Client();
			// A second data folder with Server as home downloads the same three changes.
			await SyncAsync(b, TimelineHome.Server, key);
			Assert.Equal(changes, await LocalChangesAsync(b, key));
		}

		[Fact]
		public async Task StaleExpectedLastChangeIdIsHandledByReplicaAndRethrownByDevice()
		{
			var a = Client();
			var b = Client();
			var key = await AddChangesAsync(a, null, 2);
			await SyncAsync(a, TimelineHome.Device, key);
			await SyncAsync(b, TimelineHome.Server, key);
			await AddChangesAsync(a, key, 1);
			// a publishes its third change, so the server is now at change 3 while b still ends at
			// change 2.
			await SyncAsync(a, TimelineHome.Device, key);

			// The replica's change continues from change 2, the server is at 3: the replica is
			// deleted, and the next sync brings it back from the master.
			await AddChangesAsync(b, key, 1);
			await SyncAsync(b, TimelineHome.Server, key, TimelineSynchronizationDirection.LocalToRemote);
			Assert.Null(await b.Resolve<ITimelineService>().GetTimelineAsync(key));
			await SyncAsync(b, TimelineHome.Server, key);
			Assert.Equal(await ServerChangesAsync(a, key), await LocalChangesAsync(b, key));

			// The replica publishes change 4; the device's own change 4 is then stale, uploaded or
			// downloaded onto.
			await AddChangesAsync(b, key, 1);
			await SyncAsync(b, TimelineHome.Server, key);
			await AddChangesAsync(a, key, 1);
			// With the replica's change 4 already on the server, the device's own change 4 fails
			// in both directions with TimelineSynchronizationException. The server keeps four
			// changes.
			await Assert.ThrowsAsync<TimelineSynchronizationException>(() => SyncAsync(a, TimelineHome.Device, key, TimelineSynchronizationDirection.LocalToRemote));
			await Assert.ThrowsAsync<TimelineSynchronizationException>(() => SyncAsync(a, TimelineHome.Device, key));
			Assert.Equal(4, (await ServerChangesAsync(a, key)).Length);
		}

		[Fact]
		public async Task UploadsInBatchesCutByFilterAndReleasesLockOnFailure()
		{
			var a = Client();
			var key = await AddChangesAsync(a, null, 5);

			// Cut to the batch's first change, then stop.
			await SyncAsync(a, TimelineHome.Device, key, maxChangeCount: 2, filter: new Filter(changes => (changes[0].ChangeId, true)));
			Assert.Single(await ServerChangesAsync(a, key));

			// Batches of at most 2; the failure after the first leaves the public lock released.
			var batches = new List<int>();
			// This run uploads changes 2 and 3 in the first batch and continues. The filter throws
			// on the second batch of two, so the server holds 1 + 2 = 3 changes.
			await Assert.ThrowsAsync<InvalidOperationException>(() => SyncAsync(a, TimelineHome.Device, key, maxChangeCount: 2, filter: new Filter(changes =>
			{
				batches.Add(changes.Length);
				return batches.Count == 1 ? (changes.Last().ChangeId, false) : throw new InvalidOperationException();
			})));
			Assert.Equal(new[] { 2, 2 }, batches);
			Assert.Equal(3, (await ServerChangesAsync(a, key)).Length);

			// A plain run then uploads changes 4 and 5, bringing the server to all five local
			// changes.
			await SyncAsync(a, TimelineHome.Device, key, maxChangeCount: 2);
			Assert.Equal(await LocalChangesAsync(a, key), await ServerChangesAsync(a, key));
			Assert.Equal(5, (await ServerChangesAsync(a, key)).Length);
		}

		private IContainer Client()
		{
			var folder = StartupTests.NewDataFolder();
			// Replaces the default settings so that the server entry points at this test's port.
			File.WriteAllText(Path.Combine(folder, "settings.json"), $"{{\"server\":{{\"id\":\"main\",\"url\":\"http://127.0.0.1:{_port}/\",\"serverType\":\"OfflineAndWeb\"}}}}");
			var client = ClientContainer.Build(folder);
			_clients.Add(client);
			return client;
		}

		private static Task SyncAsync(IContainer client, TimelineHome home, string key,
			TimelineSynchronizationDirection direction = TimelineSynchronizationDirection.Both, int maxChangeCount = 1000, Filter filter = null)
		{
			// The server entry is taken from the client's own settings, so each client talks to
			// the shared SyncServer through its own configuration.
			var server = client.Resolve<IGlobalAppSettingsSnapshot>().GetServer();
			var timeline = new SettingsServerTimeline { SchemaName = Schema, Home = home, TimelineKey = key };
			var factory = client.Resolve<TimelineSynchronizationFactory>();
			return client.Resolve<TimelineSynchronizationService>().SynchronizeAsync(factory.CreateRemote(server, timeline), factory.CreateLocal(timeline),
				factory.CreateHandler(server, timeline), direction, maxChangeCount, false, filter, () => true, CancellationToken.None);
		}

		/// <summary>
		/// Adds count private changes, to a new timeline when the key is null; returns the key.
		/// </summary>
		private static async Task<string> AddChangesAsync(IContainer client, string key, int count)
		{
			var store = client.Resolve<ITimelineService>();
			var timeline = key == null ? null : await store.GetTimelineAsync(key);
			var last = timeline?.GetLastChangeId();
			// Each change's id follows the previous one, starting from the timeline's last id, or
			// from null for a new timeline.
			var changes = Enumerable.Range(0, count).Select(i => last = last.Next()).Select(id => new Change
			{
				ChangeId = id,
				TimelineType = Schema,
				EntityType = EntityTypes.Activity,
				EntityId = id.Sequence,
				NewValues = new EntityValues(new KeyValuePair<string, object>("name", "n" + id)),
			}).ToArray();
			if (timeline == null)
				return (await store.CreateTimelineAsync(new CreateTimeline { SchemaName = Schema, Changes = changes })).TimelineKey;
			// Appended to the private log (true), so the changes are pending until a sync
			// publishes them.
			await store.AddChangesAsync(timeline, changes, null, null, true, CancellationToken.None);
			return key;
		}

		private static async Task<string[]> LocalChangesAsync(IContainer client, string key)
			=> Json((await client.Resolve<ITimelineService>().GetNewChangesAsync(key, null, 100, CancellationToken.None)).Changes);

		private static async Task<string[]> ServerChangesAsync(IContainer client, string key)
		{
			var factory = client.Resolve<TimelineSynchronizationFactory>();
			// No timeline is passed because only the server's public changes are read.
			var remote = factory.CreateRemote(client.Resolve<IGlobalAppSettingsSnapshot>().GetServer(), null);
			return Json((await remote.GetNewPublicChangesAsync(key, null, 100, CancellationToken.None)).Changes);
		}

		/// <summary>
		/// Serializes with the app's JSON options so that changes compare by value, not by
		/// reference.
		/// </summary>
		private static string[] Json(IEnumerable<Change> changes) => changes.Select(c => JsonSerializer.Serialize(c, GlobalAppSettings.JsonOptions)).ToArray();

		private class Filter : ITimelineSynchronizerMaxChangeIdFilterProvider
		{
			private readonly Func<Change[], (RandomSequence, bool)> _take;

			public Filter(Func<Change[], (RandomSequence, bool)> take)
			{
				_take = take;
			}

			/// <summary>
			/// Turns the lambda's tuple into the provider's result: the maximum change id to take
			/// from this batch, and whether to stop after it.
			/// </summary>
			public RandomSequence GetMaxChangeId(Change[] changes, out bool stop)
			{
				var (maxChangeId, stopAfter) = _take(changes);
				stop = stopAfter;
				return maxChangeId;
			}
		}
	}
}
