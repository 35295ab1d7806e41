/*
 * Ties the local store writer's lifetime to application startup and shutdown. Settings read once
 * at construction decide whether storage is enabled and how often to flush. A flush interval of
 * zero or below leaves the timer null; then StartAsync starts nothing and StopAsync only marks the
 * service stopped and starts clearing committed data. Flushes and StopAsync share one async lock
 * and the _isStopped flag, so a flush waiting on the lock after StopAsync has run returns without
 * flushing.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Timer = System.Timers.Timer;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// Starts the local store writer and sync scheduler at startup and flushes the writer on a
    /// non-repeating timer, then again the interval less 3 seconds after each flush's start.
    /// </summary>
    public class SystemEventTrackingService : IStartupService
    {
        /// <summary>
        /// Serializes flushes with StopAsync, so the writer is never flushed while it is being
        /// stopped.
        /// </summary>
        private readonly AsyncLock _lock = new AsyncLock();
        private readonly LocalStoreTimelineWriter _localStoreTimelineWriter;
        private readonly LocalStoreServerSynchronizationScheduler _localStoreServerSynchronizationScheduler;
        private readonly Timer _flushTimer;
        private readonly bool _storageEnabled;
        /// <summary>
        /// Set under _lock by StopAsync and read by the elapsed handler and by the delayed
        /// continuation it schedules.
        /// </summary>
        private bool _isStopped;
        /// <summary>
        /// Stays Zero when the interval is 3 seconds or less, or when no timer was created.
        /// </summary>
        private readonly TimeSpan _minIntervalBetweenFlush;

        public SystemEventTrackingService(
            LocalStoreTimelineWriter localStoreTimelineWriter,
            LocalStoreServerSynchronizationScheduler localStoreServerSynchronizationScheduler,
            GlobalAppSettings appSettings)
        {
            _localStoreTimelineWriter = localStoreTimelineWriter;
            _localStoreServerSynchronizationScheduler = localStoreServerSynchronizationScheduler;

            var appSettingsSnapshot = appSettings.GetSnapshot();
            // Missing setting means storage is enabled.
            _storageEnabled = appSettingsSnapshot.Get<bool?>("tracking.localStore.enabled") ?? true;
            // Missing setting means 60 seconds, giving a 60000 ms timer and a 57-second minimum
            // gap between flush starts.
            var flushIntervalInSeconds = appSettingsSnapshot.Get<int?>("tracking.localStore.flushInterval") ?? 60;
            if (flushIntervalInSeconds > 0)
            {
                var flushInterval = TimeSpan.FromSeconds(flushIntervalInSeconds);
                // With AutoReset off the timer fires once per Start, so the handler restarts it
                // itself and timer-driven flushes cannot overlap.
                _flushTimer = new Timer(flushInterval.TotalMilliseconds) { AutoReset = false };
                _flushTimer.Elapsed += FlushTimer_Elapsed;
                // For example 2 seconds gives Zero, so the handler restarts the timer directly
                // instead of computing a delay.
                _minIntervalBetweenFlush = flushInterval > TimeSpan.FromSeconds(3)
                    ? flushInterval.Subtract(TimeSpan.FromSeconds(3))
                    : TimeSpan.Zero;
            }
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            if (_flushTimer != null)
            {
                _localStoreServerSynchronizationScheduler.Start();
                // The writer is started even when storage is disabled, with the flag passed in;
                // only the flush timer depends on it here.
                _localStoreTimelineWriter.Start(_storageEnabled);
                if (_storageEnabled)
                {
                    _flushTimer.Start();
                    ApplicationLog.WriteInfo("Local store enabled.");
                }
                else
                    ApplicationLog.WriteInfo("Local store disabled.");
            }
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                if (_flushTimer != null)
                {
                    // Stopping the timer first keeps new elapsed events from queueing behind the
                    // lock during shutdown.
                    _flushTimer.Stop();
                    try
                    {
                        await _localStoreTimelineWriter.StopAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        // A failed final flush is logged; its batch is committed again below.
                        ApplicationLog.WriteError(exception);
                    }
                    // The scheduler is stopped after the writer, so commits made by the writer's
                    // final flush can still schedule a sync.
                    _localStoreServerSynchronizationScheduler.Stop();
                }
                // Set whether or not a timer exists, and under the lock, so any handler still
                // waiting on the lock returns without flushing.
                _isStopped = true;
#pragma warning disable 4014
                // Not awaited, so StopAsync returns before clearing finishes;
                // CancellationToken.None keeps the shutdown token from cancelling it.
                Try.RepeatedlyAsync(async () => await _localStoreTimelineWriter.ClearCommittedAsync(), CancellationToken.None);
#pragma warning restore 4014
            }
        }

        /// <summary>
        /// async void because it is a timer event handler; a failed flush is logged, its batch is
        /// committed again by the next flush, and the timer goes on.
        /// </summary>
        private async void FlushTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                if (!_isStopped)
                {
                    // Called again in case the timer was restarted before this run; it keeps the
                    // timer from firing while the flush is in progress.
                    _flushTimer.Stop();
                    // Measures the flush so its duration can be taken off the minimum gap before
                    // the next flush starts.
                    var stopwatch = Stopwatch.StartNew();
                    // With no active timelines there is nothing to flush, and the timer is
                    // restarted for a full interval.
                    if (_localStoreTimelineWriter.ActiveTimelines.Length != 0)
                    {
                        try
                        {
                            await _localStoreTimelineWriter.FlushAsync(TimeSpan.Zero, CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            ApplicationLog.WriteError(exception);
                        }
                        if (_minIntervalBetweenFlush == TimeSpan.Zero)
                            _flushTimer.Start();
                        else
                        {
                            // For example a 57-second gap and a 2-second flush give a 55-second
                            // delay; a flush of 60 seconds gives a delay of 0.
                            var nextStartTimeSpan = _minIntervalBetweenFlush - stopwatch.Elapsed;
                            var delayMilliseconds = nextStartTimeSpan > TimeSpan.Zero ? nextStartTimeSpan.TotalMilliseconds : 0;
#pragma warning disable 4014
                            // The continuation runs after the lock is released, and the handler it
                            // calls takes the lock again.
                            Task.Delay(TimeSpan.FromMilliseconds(delayMilliseconds)).ContinueWith(_ =>
                            {
                                // Checked again because Stop may have run while the delay was
                                // pending; the next flush runs at once, not a timer interval later.
                                if (!_isStopped)
                                    FlushTimer_Elapsed(_flushTimer, null);
                            });
#pragma warning restore 4014
                        }
                    }
                    else
                        _flushTimer.Start();
                }
            }
        }
    }
}
