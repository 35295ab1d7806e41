/*
 * Starts background synchronization for every timeline of one configured server and reports each
 * run as Started, then Completed or ErrorOccured, to subscribers. SynchronizeAsync holds a
 * per-server async lock while it claims each server-and-timeline key in a concurrent dictionary.
 * It builds the local database, remote database and state handler through the factory and hands
 * them to the timeline synchronization service without awaiting it. A continuation reports the
 * outcome and releases the key under the same lock. WaitForSynchronizationToCompleteAsync polls
 * that dictionary until no key is held.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Licensing;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;

namespace ManicTime.Client
{
    public class ServerSynchronizationService
    {
        /// <summary>
        /// Keyed by server id, so claiming and releasing timeline keys for one server happen one at
        /// a time.
        /// </summary>
        private readonly AsyncLockWithKey _lock = new AsyncLockWithKey(true);
        /// <summary>
        /// Holds a key for each run in flight, in the form "serverId;timelineKey". Only the key
        /// matters, and the value is always true.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _updatingTimelines = new ConcurrentDictionary<string, bool>();
        private readonly TimelineSynchronizationFactory _timelineSynchronizationFactory;
        private readonly TimelineSynchronizationService _timelineSynchronizationService;
        /// <summary>
        /// May be null, and is passed to the synchronization service as it is.
        /// </summary>
        private readonly ITimelineSynchronizerMaxChangeIdFilterProvider _maxChangeIdFilterProvider;
        private readonly Subject<TimelineSynchronizationStatusChanged> _statusChangedSubject
            = new Subject<TimelineSynchronizationStatusChanged>();

        public ServerSynchronizationService(
            TimelineSynchronizationFactory timelineSynchronizationFactory, 
            TimelineSynchronizationService timelineSynchronizationService,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider = null)
        {
            _timelineSynchronizationFactory = timelineSynchronizationFactory;
            _timelineSynchronizationService = timelineSynchronizationService;
            _maxChangeIdFilterProvider = maxChangeIdFilterProvider;
        }

        /// <summary>
        /// Events are delivered on the task pool, so subscriber code does not run on the thread
        /// that raised them, which may be holding the server lock.
        /// </summary>
        public IObservable<TimelineSynchronizationStatusChanged> Observe()
        {
            return _statusChangedSubject.ObserveOn(Schedulers.TaskPool);
        }

        /// <summary>
        /// Returns once the runs have been started, not when they finish. Setup errors are logged
        /// here rather than thrown to the caller.
        /// </summary>
        public async Task SynchronizeAsync(SettingsServer server, Func<bool> continueSync)
        {
            try
            {
                // If any of these checks fails, nothing is started and no event is raised.
                if (
                    License.Current.SupportsAllFeatures()
                    && server != null 
                    && !server.IsSyncPaused
                    && continueSync())
                {
                    // Servers with a null Id share the empty key, and so share one lock and one
                    // key prefix.
                    var serverKey = server.Id ?? string.Empty;

                    using (await _lock.LockAsync(serverKey, CancellationToken.None).ConfigureAwait(false))
                    {
                        // Only OfflineAndWeb servers sync in both directions. Every other server
                        // type only pushes local changes to the remote.
                        TimelineSynchronizationDirection direction = (server.ServerType == SettingsServerType.OfflineAndWeb
                            ? TimelineSynchronizationDirection.Both
                            : TimelineSynchronizationDirection.LocalToRemote);

                        foreach (var serverTimeline in server.Timelines)
                        {
                            // For example, server "s1" with timeline key "t" gives "s1;t".
                            string serverTimelineUniqueKey = string.Format("{0};{1}", serverKey, serverTimeline.GetUniqueKey());
                            // A false result means a run for this pair is already in progress, so
                            // the timeline is skipped without an event.
                            if (_updatingTimelines.TryAdd(serverTimelineUniqueKey, true))
                            {
                                _statusChangedSubject.OnNext(
                                    new TimelineSynchronizationStatusChanged(server, serverTimeline, TimelineStatusChangeType.Started, null));

                                ILocalTimelineSynchronizationDatabase localDb;
                                IRemoteTimelineSynchronizationDatabase remoteDb;
                                ITimelineSynchronizationStateHandler stateHandler;
                                try
                                {
                                    localDb = _timelineSynchronizationFactory.CreateLocal(serverTimeline);
                                    
                                    remoteDb = _timelineSynchronizationFactory.CreateRemote(server, serverTimeline);
                                    stateHandler = _timelineSynchronizationFactory.CreateHandler(server, serverTimeline);
                                }
                                catch (Exception exception)
                                {
                                    // The sync never starts: it ends here, and the key is freed so
                                    // a later call can start it again.
                                    _statusChangedSubject.OnNext(
                                        new TimelineSynchronizationStatusChanged(server, serverTimeline, TimelineStatusChangeType.ErrorOccured, exception));
                                    _updatingTimelines.TryRemove(serverTimelineUniqueKey, out _);
                                    throw;
                                }

                                // This call is not awaited, so the server lock is released after
                                // the loop while the runs continue. The continuation lambda
                                // re-checks the license each time the service calls it.
                                _timelineSynchronizationService
                                    .SynchronizeAsync(remoteDb, localDb, stateHandler, direction, 1000, false,
                                        _maxChangeIdFilterProvider, () => License.Current.SupportsAllFeatures() && continueSync(), CancellationToken.None)
                                        .ContinueWith(async t =>
                                        {
                                            try
                                            {
                                                // A cancelled task also has no Exception, so a
                                                // cancelled run is reported as Completed.
                                                if (t.Exception == null)
                                                {
                                                    _statusChangedSubject.OnNext(
                                                        new TimelineSynchronizationStatusChanged(server, serverTimeline, TimelineStatusChangeType.Completed, t.Exception));
                                                }
                                                else
                                                {
                                                    ApplicationLog.WriteError(t.Exception);
                                                    _statusChangedSubject.OnNext(
                                                        new TimelineSynchronizationStatusChanged(server, serverTimeline, TimelineStatusChangeType.ErrorOccured, t.Exception));
                                                }

                                                // Taking the server lock again makes the removal
                                                // wait for any SynchronizeAsync pass that is
                                                // currently looping over this server. That pass
                                                // therefore never restarts a timeline that finished
                                                // during it.
                                                using (await _lock.LockAsync(serverKey, CancellationToken.None))
                                                {
                                                    _updatingTimelines.TryRemove(serverTimelineUniqueKey, out _);
                                                }
                                            }
                                            catch (OperationCanceledException)
                                            {
                                            }
                                        })
                                        .Forget();
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Also reached by the rethrow in the setup catch, which skips the remaining
                // timelines of this pass.
                ApplicationLog.WriteError(exception);
            }
        }

        /// <summary>
        /// Checks every 100 ms and returns at once if nothing is running. Cancellation surfaces as
        /// an exception from Task.Delay. Runs started after this method returns are not waited for.
        /// </summary>
        public async Task WaitForSynchronizationToCompleteAsync(CancellationToken cancellationToken)
        {
            while (_updatingTimelines.Count > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
            }
        }
    }
}
