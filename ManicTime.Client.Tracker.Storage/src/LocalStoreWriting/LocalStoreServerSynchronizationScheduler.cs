/*
 * Turns each local store commit into a server synchronization request. Start subscribes to the
 * writer's commit stream, and each commit received while subscribed schedules a sync of the
 * configured server 3 seconds out; Stop disposes the subscription. One lock guards the
 * subscription field, so the commit handler, Start and Stop never interleave.
 */
using System;
using ManicTime.Client.Tracker.LocalStoreWriting;
using ManicTime.Client.Synchronization;
using Oblatix.ManicTime.Shared;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreServerSynchronizationScheduler
    {
        private readonly ILocalStoreWriter _localStoreWriter;
        private readonly ServerSynchronizationScheduler _serverSynchronizationScheduler;
        private readonly GlobalAppSettings _appSettings;
        /// <summary>
        /// Non-null exactly while started; Start, Stop and the commit handler all read or write it
        /// under _syncRoot.
        /// </summary>
        private IDisposable _localStoreCommitSubscription;
        private readonly object _syncRoot = new object();

        public LocalStoreServerSynchronizationScheduler(ILocalStoreWriter localStoreWriter,
            ServerSynchronizationScheduler serverSynchronizationScheduler, GlobalAppSettings appSettings)
        {
            _localStoreWriter = localStoreWriter;
            _serverSynchronizationScheduler = serverSynchronizationScheduler;
            _appSettings = appSettings;
        }

        public void Start()
        {
            lock (_syncRoot)
            {
                // Start may run once per Stop; a second Start without Stop throws instead of
                // subscribing twice.
                if (_localStoreCommitSubscription != null)
                    throw new InvalidOperationException("Already started");

                _localStoreCommitSubscription = _localStoreWriter.ObserveCommits().Subscribe(OnLocalStoreCommited);
            }
        }

        public void Stop()
        {
            lock (_syncRoot)
            {
                if (_localStoreCommitSubscription == null)
                    return;

                _localStoreCommitSubscription.Dispose();
                _localStoreCommitSubscription = null;
            }
        }

        private void OnLocalStoreCommited(LocalStoreCommit commit)
        {
            lock (_syncRoot)
            {
                // A commit delivered after Stop has cleared the subscription is dropped.
                if (_localStoreCommitSubscription != null)
                {
                    // Settings are read fresh on each commit; with no server configured nothing is
                    // scheduled.
                    var settingsServer = _appSettings.GetSnapshot().GetServer();
                    if (settingsServer != null)
                        _serverSynchronizationScheduler.Schedule(settingsServer.Id, TimeSpan.FromSeconds(3));
                }
            }
        }
    }
}
