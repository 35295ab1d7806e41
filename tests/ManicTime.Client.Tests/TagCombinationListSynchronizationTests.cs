/*
 * Runs ServerTagCombinationListSynchronizationService against a SyncServer that serves lists from
 * a JSON file, then checks the local list database and the reported statuses. Each test instance
 * gets its own temporary folder, a free loopback port, settings pointing at that port, and a
 * container whose status observer records into _statuses. StartRunAsync makes sure each await
 * covers a fresh run rather than one already finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.App;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using SyncServerStub;
using Xunit;
using Status = ManicTime.Client.TagCombinations.ServerTagCombinations.ServerTagCombinationListSynchronizationStatusChangeType;

namespace ManicTime.Client.Tests
{
	/// <summary>
	/// Tag-combination list synchronization behind the license check: runs start at ServerTagCombinationListSynchronizationService.SynchronizeAsync.
	/// </summary>
	public class TagCombinationListSynchronizationTests : IDisposable
	{
		private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
		private readonly string _serverListsFile;
		private readonly int _port;
		private readonly List<ServerTagCombinationListSynchronizationStatusChanged> _statuses = new();
		private readonly IContainer _container;
		private Task _lastRun;

		public TagCombinationListSynchronizationTests()
		{
			// Port 0 lets the operating system choose a free port. The probe is stopped again so
			// that the SyncServer, or the silent listener, can bind to that port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			_port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			_serverListsFile = Path.Combine(_folder, "serverLists.json");
			// Two server lists: Id 1 "Work" with one combination, and Id 2 "Home" with none.
			File.WriteAllText(_serverListsFile, "[{\"id\":1,\"name\":\"Work\",\"tagCombinations\":[\"Project A, Design\"]},{\"id\":2,\"name\":\"Home\",\"tagCombinations\":[]}]");
			File.WriteAllText(Path.Combine(_folder, "settings.json"),
				$"{{\"server\": {{\"id\":\"s\",\"url\":\"http://127.0.0.1:{_port}/\",\"serverType\":\"OfflineAndWeb\"}}}}");
			// Registered after the default logging observer, so the service reports into _statuses
			// instead of the log.
			_container = ClientContainer.Build(_folder, builder => builder.RegisterInstance(
				System.Reactive.Observer.Create<ServerTagCombinationListSynchronizationStatusChanged>(s => { lock (_statuses) _statuses.Add(s); })));
		}

		private ServerTagCombinationListSynchronizationService Service => _container.Resolve<ServerTagCombinationListSynchronizationService>();

		/// <summary>
		/// Blocks on .Result to read the local database synchronously.
		/// </summary>
		private TagCombinationList[] LocalLists => _container.Resolve<ITagCombinationListDatabase>().GetAllTagCombinationListsAsync(default).Result;

		/// <summary>
		/// A finished run stays the service's current one until its continuation clears it.
		/// </summary>
		private async Task<Task> StartRunAsync()
		{
			Task run;
			// While the previous run is still the service's current one, SynchronizeAsync hands
			// that same task back. The loop therefore polls every 10 ms until a different task
			// appears.
			while ((run = Service.SynchronizeAsync()) == _lastRun)
				await Task.Delay(10);
			return _lastRun = run;
		}

		[Fact]
		public async Task SynchronizeAsync_SavesTheServerListsLocally()
		{
			using (new SyncServer(_port, _serverListsFile))
				await await StartRunAsync();

			// "Home" has no combinations, so its joined text is empty and the string ends in a
			// space.
			Assert.Equal(new[] { "1 Work Project A, Design", "2 Home " }, LocalLists.Select(l => $"{l.Id} {l.Name} {string.Join("|", l.TagCombinations)}"));
			Assert.Equal(new[] { Status.Started, Status.Completed }, _statuses.Select(s => s.ChangeType));
		}

		[Fact]
		public async Task SynchronizeAsync_DeletesListsTheServerNoLongerHasAndSavesChangedOnes()
		{
			using (new SyncServer(_port, _serverListsFile))
			{
				await await StartRunAsync();
				// The second run sees only list 2, now with one combination. List 1 must be
				// deleted locally and list 2 replaced.
				File.WriteAllText(_serverListsFile, "[{\"id\":2,\"name\":\"Home\",\"tagCombinations\":[\"Garden\"]}]");
				await await StartRunAsync();
			}

			var list = Assert.Single(LocalLists);
			Assert.Equal((2, "Garden"), (list.Id, Assert.Single(list.TagCombinations)));
			Assert.Equal(Status.Completed, _statuses.Last().ChangeType);
		}

		[Fact]
		public async Task SynchronizeAsync_ReportsErrorWhenTheServerIsStoppedAndCanceledWhenCanceled()
		{
			// The server is started and disposed at once, so nothing listens on the port and the
			// request fails with HttpRequestException.
			new SyncServer(_port, _serverListsFile).Dispose();
			await await StartRunAsync();
			Assert.IsType<HttpRequestException>(_statuses.Last().Exception);
			Assert.Equal(Status.ErrorOccured, _statuses.Last().ChangeType);

			// A server that takes the request and never answers: only the cancellation ends the run.
			var silentServer = new TcpListener(IPAddress.Loopback, _port);
			silentServer.Start();
			try
			{
				var run = await StartRunAsync();
				Service.CancelSynchronization();
				await run;
			}
			finally
			{
				silentServer.Stop();
			}
			// Statuses accumulate across both runs in this test: the failed run and then the
			// cancelled one.
			Assert.Equal(new[] { Status.Started, Status.ErrorOccured, Status.Started, Status.Canceled }, _statuses.Select(s => s.ChangeType));
		}

		public void Dispose()
		{
			// The container is disposed before the folder is deleted.
			_container.Dispose();
			Directory.Delete(_folder, true);
		}
	}
}
