/*
 * Each call runs one pass. The state handler supplies the states and may return null to skip the
 * pass. A random lock key tags this pass's uploads so the finally block can release the server's
 * public lock it may hold. States are replaced after every batch, so the next request continues
 * from the last id written. Failures other than cancellation go to the state handler, which
 * decides whether to rethrow.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Synchronization;

namespace ManicTime.Client.Storage.Synchronization
{
	/// <summary>
	/// Synchronizes one timeline: downloads the remote public changes (direction Both), then uploads
	/// the local private changes batch by batch; each uploaded batch becomes public locally too.
	/// </summary>
	public class TimelineSynchronizationService
	{
		/// <param name="flag">Not used.</param>
		/// <param name="continueSync">Asked before each round; false ends the sync.</param>
		public async Task SynchronizeAsync(
			IRemoteTimelineSynchronizationDatabase remote,
			ILocalTimelineSynchronizationDatabase local,
			ITimelineSynchronizationStateHandler stateHandler,
			TimelineSynchronizationDirection direction,
			int maxChangeCount,
			bool flag,
			ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
			Func<bool> continueSync,
			CancellationToken cancellationToken)
		{
			TimelineSynchronizationStates states = null;
			try
			{
				states = await stateHandler.InitializeStatesAsync(local, remote, cancellationToken).ConfigureAwait(false);
				// Null states mean there is nothing to sync, and no lock was taken.
				if (states == null)
					return;
				var key = states.TimelineKey;
				// A fresh key per call means only this pass's lock is released.
				var lockKey = Guid.NewGuid().ToString("N");
				try
				{
					// Downloads run only for Both, and continueSync is asked before each batch.
					while (direction == TimelineSynchronizationDirection.Both && continueSync())
					{
						var changes = (await remote.GetNewPublicChangesAsync(key, states.Local.LastChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false)).Changes;
						// The download stops when the server returns an empty batch.
						if (changes.Length == 0)
							break;
						// The remote sequence is nullable because the remote log may still be
						// empty.
						states.Local = await local.AddPublicChangesAsync(key, states.Local.LastChangeId, changes, states.Remote.LastChangeId?.Sequence, cancellationToken).ConfigureAwait(false);
					}

					var stop = false;
					while (!stop && continueSync())
					{
						// This throws when the private log does not continue from the local public
						// end.
						var changes = await local.PrepareAndGetPrivateChangesAsync(key, states.Local.LastChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
						if (changes.Length > 0 && maxChangeIdFilterProvider != null)
						{
							var maxChangeId = maxChangeIdFilterProvider.GetMaxChangeId(changes, out stop);
							// Keeps changes up to the provider's max sequence. With max 5, changes
							// 3, 4 and 5 stay and 6 is dropped. A null max uses 0. A stop set by
							// the provider ends the loop after this batch is sent.
							changes = changes.Where(c => c.ChangeId.Sequence <= (maxChangeId?.Sequence ?? 0)).ToArray();
						}
						if (changes.Length == 0)
							break;
						// Expects the remote log to end where the local public log ends.
						states.Remote = await remote.AddPublicChangesAsync(key, states.SchemaType, states.EnvironmentId, states.Local.LastChangeId, changes, lockKey, cancellationToken).ConfigureAwait(false);
						// After the remote accepts the batch, the same changes become public
						// locally, so the next private read starts after them.
						states.Local = await local.AddPublicChangesAsync(key, states.Local.LastChangeId, changes, states.Remote.LastChangeId.Sequence, cancellationToken).ConfigureAwait(false);
					}
				}
				finally
				{
					// CancellationToken.None lets the unlock run even when cancellation ended the
					// pass.
					await remote.UnlockPublicIfLockedAsync(key, lockKey, CancellationToken.None).ConfigureAwait(false);
				}
			}
			catch (Exception exception) when (!(exception is OperationCanceledException))
			{
				if (!await stateHandler.HandleSynchronizationExceptionAsync(exception, local, remote, states, cancellationToken).ConfigureAwait(false))
					throw;
			}
		}
	}
}
