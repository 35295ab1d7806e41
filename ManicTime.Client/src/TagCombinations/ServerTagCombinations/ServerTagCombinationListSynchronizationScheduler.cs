/*
 * Schedules synchronization of server tag combination lists on a one-shot timer. After StartAsync
 * the first run comes after five seconds. Each run while started re-arms the timer for ten
 * minutes. Schedule can only bring the next run forward, and a license change that newly supports
 * all features triggers an immediate run. All fields are guarded by _syncRoot. StopAsync disposes
 * the timer, which also serves as the started flag, and cancels any running synchronization.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;
using ManicTime.Client.Licensing;
using Timer = System.Timers.Timer;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListSynchronizationScheduler
	{
		private readonly ServerTagCombinationListSynchronizationService _serverTagCombinationListSynchronizationService;
		private readonly IObservable<LicenseChanged> _licenseChangedObservable;
		private readonly object _syncRoot = new object();
		private Timer _updateTimer;
		private IDisposable _licenseChangedSubscription;
		/// <summary>
		/// Restarted whenever the timer is armed, so that Schedule can work out how much of the
		/// current interval is left.
		/// </summary>
		private readonly Stopwatch _updateTimerStopwatch = new Stopwatch();

		public ServerTagCombinationListSynchronizationScheduler(
			ServerTagCombinationListSynchronizationService serverTagCombinationListSynchronizationService,
			IObservable<LicenseChanged> licenseChangedObservable)
		{
			_serverTagCombinationListSynchronizationService = serverTagCombinationListSynchronizationService;
			_licenseChangedObservable = licenseChangedObservable;
		}

		public Task StartAsync(CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				if (_updateTimer != null)
				{
					throw new InvalidOperationException("Already started");
				}
				_licenseChangedSubscription = _licenseChangedObservable.Subscribe(OnLicenseChanged);
				// AutoReset is off, so the timer fires once; SynchronizeNowAsync re-arms it.
				_updateTimer = new Timer {AutoReset = false};
				_updateTimer.Elapsed += (_, __) => SynchronizeNowAsync(onlyIfStarted: true).Forget();
			}
			// Called outside the lock, but StartTimer takes the lock itself.
			StartTimer(TimeSpan.FromSeconds(5));
			return Task.FromResult(true);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				_licenseChangedSubscription?.Dispose();
				_licenseChangedSubscription = null;
				_updateTimer?.Dispose();
				_updateTimer = null;
				_serverTagCombinationListSynchronizationService.CancelSynchronization();
			}
			return Task.FromResult(true);
		}

		public void Schedule(TimeSpan time)
		{
			lock (_syncRoot)
			{
				if (!License.Current.SupportsAllFeatures()) return;
				if (_updateTimer != null)
				{
					// With a 10-minute interval and 8 minutes elapsed, remaining is 2 minutes.
					// Schedule(1 minute) re-arms the timer, while Schedule(5 minutes) leaves it
					// alone.
					var remaining = TimeSpan.FromMilliseconds(_updateTimer.Interval) - _updateTimerStopwatch.Elapsed;
					if (remaining > time)
					{
						StartTimer(time);
					}
				}
			}
		}

		public Task SynchronizeNowAsync(bool onlyIfStarted)
		{
			lock (_syncRoot)
			{
				// && binds tighter than ||. A completed task is returned when the license lacks
				// all features, or when the scheduler is stopped and onlyIfStarted is true. In the
				// license case the timer is not re-armed, so periodic runs pause until a license
				// change restarts them.
				if (!License.Current.SupportsAllFeatures() || _updateTimer == null && onlyIfStarted)
				{
					return Task.FromResult(true);
				}
				// Concurrent calls share one run, because the service hands back its in-progress
				// task.
				var synchronizationTask = _serverTagCombinationListSynchronizationService.SynchronizeAsync();
				if (_updateTimer != null)
				{
					// Re-arms only while started. A call with onlyIfStarted false after a stop
					// still synchronizes but creates no timer.
					StartTimer(TimeSpan.FromMinutes(10));
				}
				return synchronizationTask;
			}
		}

		private void StartTimer(TimeSpan time)
		{
			if (time <= TimeSpan.Zero)
			{
				throw new ArgumentException($"Invalid time: {time}", nameof(time));
			}
			// Callers already hold _syncRoot; the lock is reentrant on the same thread.
			lock (_syncRoot)
			{
				_updateTimer.Stop();
				_updateTimer.Interval = time.TotalMilliseconds;
				_updateTimer.Start();
				_updateTimerStopwatch.Restart();
			}
		}

		private void OnLicenseChanged(LicenseChanged licenseChanged)
		{
			lock (_syncRoot)
			{
				if (_licenseChangedSubscription == null)
				{
					return;
				}
				// Only a change in feature support matters. Losing support needs no action here,
				// because the next timer tick returns early without re-arming.
				if (licenseChanged.LicenseAfterChange.SupportsAllFeatures() == licenseChanged.LicenseBeforeChange.SupportsAllFeatures())
				{
					return;
				}
				if (licenseChanged.LicenseAfterChange.SupportsAllFeatures())
				{
					SynchronizeNowAsync(onlyIfStarted: true).Forget();
				}
			}
		}
	}
}
