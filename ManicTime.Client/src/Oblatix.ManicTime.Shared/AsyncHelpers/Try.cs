using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
	public static class Try
	{
		/// <summary>
		/// Runs the action until it succeeds, at most the given number of times, waiting a little
		/// longer after each failure; the last failure is rethrown.
		/// </summary>
		public static async Task RepeatedlyAsync(Func<Task> action, CancellationToken cancellationToken, int maxAttempts = 5)
		{
			for (var attempt = 1; ; attempt++)
			{
				try
				{
					await action().ConfigureAwait(false);
					return;
				}
				catch (Exception e) when (attempt < maxAttempts && !cancellationToken.IsCancellationRequested)
				{
					ApplicationLog.WriteError(e);
					await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
