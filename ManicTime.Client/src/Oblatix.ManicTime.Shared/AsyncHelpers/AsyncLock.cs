/*
 * Gives mutual exclusion across awaits with a one-slot semaphore: LockAsync waits for the slot and
 * returns a Releaser whose Dispose gives the slot back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
	/// <summary>
	/// A lock that can be awaited; disposing the returned object releases it.
	/// </summary>
	public class AsyncLock
	{
		private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

		public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
		{
			// A cancelled wait throws before the slot is taken, so there is nothing to release.
			await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
			return new Releaser(() => _semaphore.Release());
		}

		internal sealed class Releaser : IDisposable
		{
			private Action _release;

			public Releaser(Action release)
			{
				_release = release;
			}

			public void Dispose()
			{
				// Swapping the action for null makes a second Dispose do nothing, so one lock
				// releases the semaphore at most once.
				Interlocked.Exchange(ref _release, null)?.Invoke();
			}
		}
	}
}
