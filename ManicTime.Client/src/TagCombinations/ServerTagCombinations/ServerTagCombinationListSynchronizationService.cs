/*
 * Runs tag combination list synchronization as a single shared task. Calls made while a run is in
 * progress get the same task back instead of starting another. Each run has its own cancellation
 * source, which CancelSynchronization signals. A continuation clears both fields when the run
 * ends, so the next call starts fresh.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public partial class ServerTagCombinationListSynchronizationService
	{
		private readonly ITagCombinationListDatabase _tagCombinationListDatabase;
		private readonly ServerTagCombinationListService _serverTagCombinationListService;
		private readonly IObserver<ServerTagCombinationListSynchronizationStatusChanged> _statusChangedObserver;
		private readonly object _syncRoot = new object();
		/// <summary>
		/// Non-null only while a run is in flight; guarded by _syncRoot together with the token
		/// source.
		/// </summary>
		private Task _synchronizationTask;
		private CancellationTokenSource _synchronizationCancellationTokenSource;

		public ServerTagCombinationListSynchronizationService(
			ITagCombinationListDatabase tagCombinationListDatabase,
			ServerTagCombinationListService serverTagCombinationListService,
			IObserver<ServerTagCombinationListSynchronizationStatusChanged> statusChangedObserver)
		{
			_tagCombinationListDatabase = tagCombinationListDatabase;
			_serverTagCombinationListService = serverTagCombinationListService;
			_statusChangedObserver = statusChangedObserver;
		}

		public Task SynchronizeAsync()
		{
			lock (_syncRoot)
			{
				if (_synchronizationTask == null)
				{
					_synchronizationCancellationTokenSource = new CancellationTokenSource();
					_synchronizationTask = DoSynchronizeAsync(_synchronizationCancellationTokenSource.Token);
					// The continuation clears state after the run. Callers get the run task
					// itself, so a call made between its completion and this continuation receives
					// the already finished task.
					_synchronizationTask.ContinueWith(t =>
					{
						lock (_syncRoot)
						{
							_synchronizationTask = null;
							_synchronizationCancellationTokenSource.Dispose();
							_synchronizationCancellationTokenSource = null;
						}
					});
				}
				return _synchronizationTask;
			}
		}

		public void CancelSynchronization()
		{
			lock (_syncRoot)
			{
				// Does nothing when no run is in progress.
				_synchronizationCancellationTokenSource?.Cancel();
			}
		}
	}
}
