/*
 * Keeps a semaphore per key together with a count of callers that hold or wait for it. LockAsync
 * raises the count before waiting, and Leave lowers it and drops the entry when the last caller
 * goes, so idle keys keep nothing in memory.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
	/// <summary>
	/// One async lock per key: holders of different keys do not wait for each other.
	/// </summary>
	public class AsyncLockWithKey
	{
		private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks;

		public AsyncLockWithKey(bool ignoreCase)
		{
			_locks = new Dictionary<string, (SemaphoreSlim, int)>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
		}

		public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
		{
			SemaphoreSlim semaphore;
			lock (_locks)
			{
				// For a missing key the out entry is default, so Users is 0 and the next line
				// stores 1.
				semaphore = _locks.TryGetValue(key, out var entry) ? entry.Semaphore : new SemaphoreSlim(1, 1);
				_locks[key] = (semaphore, entry.Users + 1);
			}
			try
			{
				await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
			}
			catch
			{
				// The failed or cancelled caller was already counted in, so it must leave, or the
				// entry would never be removed.
				Leave(key);
				throw;
			}
			return new AsyncLock.Releaser(() =>
			{
				// The semaphore is released first, then the count drops, so the entry is only
				// removed once nobody holds it.
				semaphore.Release();
				Leave(key);
			});
		}

		private void Leave(string key)
		{
			lock (_locks)
			{
				var entry = _locks[key];
				if (entry.Users == 1)
					_locks.Remove(key);
				else
					_locks[key] = (entry.Semaphore, entry.Users - 1);
			}
		}
	}
}
