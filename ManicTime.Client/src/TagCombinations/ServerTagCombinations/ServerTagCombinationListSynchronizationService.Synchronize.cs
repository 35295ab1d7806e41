/*
 * Mirrors the server's tag combination lists into the local database. Lists that are missing
 * locally or differ in content are saved, and local lists whose id the server no longer has are
 * deleted. A null reply leaves the local lists untouched and still reports Completed. Status goes
 * Started, then Completed, Canceled or an error.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public partial class ServerTagCombinationListSynchronizationService
	{
		/// <summary>
		/// Makes the local lists a copy of the server's. The outcome goes to the status observer
		/// only; the task never faults, so callers that forget it lose nothing.
		/// </summary>
		private async Task DoSynchronizeAsync(CancellationToken cancellationToken)
		{
			_statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Started);
			try
			{
				var serverLists = await _serverTagCombinationListService.GetTagCombinationListsAsync(cancellationToken).ConfigureAwait(false);
				if (serverLists != null)
				{
					// Keyed by id. Two local lists with the same id make ToDictionary throw, and
					// that is reported as an error.
					var localLists = (await _tagCombinationListDatabase.GetAllTagCombinationListsAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(l => l.Id);
					foreach (var serverList in serverLists.Where(s => !localLists.TryGetValue(s.Id, out var local) || !local.HasSameContentAs(s)))
						await _tagCombinationListDatabase.SaveTagCombinationListAsync(serverList, cancellationToken).ConfigureAwait(false);
					// Ids the server still returns are kept, and every other local id is deleted.
					foreach (var id in localLists.Keys.Except(serverLists.Select(s => s.Id)))
						await _tagCombinationListDatabase.DeleteTagCombinationListAsync(id, cancellationToken).ConfigureAwait(false);
				}
				_statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Completed);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				_statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Canceled);
			}
			catch (Exception exception)
			{
				_statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.ErrorOccured(exception));
			}
		}
	}
}
