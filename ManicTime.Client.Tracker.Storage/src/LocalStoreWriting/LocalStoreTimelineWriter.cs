/*
 * Buffers events from the event tracker in a concurrent queue and, on each flush, turns them into
 * timeline commands, converts those into changes per timeline and writes them through the timeline
 * service. Start subscribes to the tracker and triggers a first flush. StopAsync unsubscribes and
 * runs a final flush. FlushAsync and ClearCommittedAsync run one at a time under a single async
 * lock. A batch whose commit throws is kept and committed again before any newer batch, and each
 * timeline written is announced as a LocalStoreCommit.
 */
namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Data;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Reactive.Subjects;
  using System.Threading;
  using System.Threading.Tasks;

  using Oblatix.ManicTime.Shared;
  using Oblatix.ManicTime.Shared.AsyncHelpers;
  using Oblatix.ManicTime.Shared.DeviceInformation;
  using Oblatix.ManicTime.Shared.Logging;
  using Oblatix.ManicTime.Shared.SystemInformation;

  using global::ManicTime.Client.Tracker.EventTracking;
  using global::ManicTime.Client.Tracker.EventTracking.TrackerEvents;
  using global::ManicTime.Client.Tracker.LocalStoreWriting;
  using global::ManicTime.Client.Tracker.TimelineCommandGenerators;
  using global::ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging;

  using Shared.Storage.Timelines;
  using Shared.Storage.Timelines.ChangeLogs;

  using global::ManicTime.Storage;

  using Schema = Shared.Storage.Timelines.ChangeLogs.Schema;

  public class LocalStoreTimelineWriter : ILocalStoreWriter
  {
    /// <summary>
    /// Filled by EnqueueEvent from the tracker subscription and drained only inside FlushAsync,
    /// while the flush lock is held.
    /// </summary>
    private readonly ConcurrentQueue<TrackerEvent> _unprocessedEvents = new ConcurrentQueue<TrackerEvent>();

    /// <summary>
    /// Publishes each event as soon as it is queued, before it has been turned into commands or
    /// stored.
    /// </summary>
    private readonly Subject<TrackerEvent> _receivedEventSubject = new Subject<TrackerEvent>();

    private readonly Subject<LocalStoreCommit> _commitSubject = new Subject<LocalStoreCommit>();

    private readonly IEventTracker _eventTracker;

    private readonly ITimelineService _timelineService;

    private readonly AggregateTimelineCommandGenerator _commandGenerator;

    private readonly LocalStoreChangeGenerator _changeGenerator;

    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

    private readonly IDeviceInfoReader _deviceInfoReader;

    /// <summary>
    /// Stays null when tracking.localStore.maxLogSize is zero or less; every write to the log
    /// checks for null first.
    /// </summary>
    private LocalStoreLog _localStoreLog;

    /// <summary>
    /// A non-null value means the writer is started; Start and StopAsync use it so that repeated
    /// calls do nothing.
    /// </summary>
    private IDisposable _eventTrackerSubscription;

    private readonly AsyncLock _flushLock = new AsyncLock();

    /// <summary>
    /// Restarted only after a batch commits, so a flush that throws does not hold back the next
    /// throttled flush.
    /// </summary>
    private readonly Stopwatch _flushTimer = Stopwatch.StartNew();

    /// <summary>
    /// Non-null only while a batch is being committed or after its commit threw; the next flush or
    /// ClearCommittedAsync commits it again.
    /// </summary>
    private LocalStoreBatch _uncommitedBatch;

    /// <summary>
    /// The tracker timelines, as locked by the last flush; the flush at start sets them.
    /// </summary>
    public Timeline[] ActiveTimelines { get; private set; } = new Timeline[0];

    public LocalStoreTimelineWriter(IEventTracker eventTracker, ITimelineService timelineService, AggregateTimelineCommandGenerator commandGenerator, LocalStoreChangeGenerator changeGenerator, IGlobalAppSettingsSnapshot appSettingsSnapshot, IDeviceInfoReader deviceInfoReader)
    {
      _eventTracker = eventTracker;
      _timelineService = timelineService;
      _commandGenerator = commandGenerator;
      _changeGenerator = changeGenerator;
      _appSettingsSnapshot = appSettingsSnapshot;
      _deviceInfoReader = deviceInfoReader;
    }

    public void Start(bool enableStore)
    {
      if (_eventTrackerSubscription != null)
      {
        return;
      }

      // For example, a value of 0 leaves _localStoreLog null, and no command or start/stop entries
      // are logged.
      var localStoreMaxSize = _appSettingsSnapshot.Get<int>("tracking.localStore.maxLogSize");
      if (localStoreMaxSize > 0)
      {
        _localStoreLog = new LocalStoreLog(Path.Combine(_appSettingsSnapshot.LogsDir(), "ManicTimeLocalStore.log"), _appSettingsSnapshot.TempDir(), localStoreMaxSize, 1);
        _localStoreLog.AddStartAsync();
      }

      _commandGenerator.ResetState();
      _changeGenerator.InvalidateCache();
      // With the store disabled the tracker is still subscribed with an empty handler, so events
      // are neither queued nor republished.
      _eventTrackerSubscription = enableStore ? _eventTracker.Observe().Subscribe(EnqueueEvent) : _eventTracker.Observe().Subscribe();

      // Action tracker needs to be restarted to report all activities again otherwise they may not get storeed if there is no future activty changes.
      _eventTracker.Start();

      // A first flush ensures and locks the tracker timelines, which sets ActiveTimelines.
      if (enableStore)
      {
        FlushAsync(TimeSpan.Zero, CancellationToken.None).Forget();
      }
    }

    public IObservable<TrackerEvent> ObserveReceivedEvents()
    {
      return _receivedEventSubject;
    }

    public IObservable<LocalStoreCommit> ObserveCommits()
    {
      return _commitSubject;
    }

    public async Task FlushAsync(TimeSpan minTimeAfterPreviousFlush, CancellationToken cancellationToken)
    {
      using (await _flushLock.LockAsync().ConfigureAwait(false))
      {
        // For example, with a minimum of 30 seconds and 10 seconds elapsed, the call returns and
        // queued events wait for a later flush.
        if (_flushTimer.Elapsed < minTimeAfterPreviousFlush)
        {
          return;
        }

        // A batch whose commit failed is committed first (its committed timelines are skipped),
        // so its events are not lost to the new batch.
        if (_uncommitedBatch != null)
        {
          await CommitBatchAsync(_uncommitedBatch, cancellationToken).ConfigureAwait(false);
        }

        // The count is read before draining, so events queued during the drain stay for the next
        // flush.
        var events = RemoveEventsFromUnprocessedQueue(_unprocessedEvents.Count).ToArray();

        _uncommitedBatch = new LocalStoreBatch();
        // The generator's return value replaces the batch.
        _uncommitedBatch = _commandGenerator.Apply(events, _uncommitedBatch);

        await CommitBatchAsync(_uncommitedBatch, cancellationToken).ConfigureAwait(false);
        // Reached only if the commit did not throw; otherwise the batch remains for a retry.
        _uncommitedBatch = null;

        _flushTimer.Restart();
      }
    }

    private void EnqueueEvent(TrackerEvent @event)
    {
      _unprocessedEvents.Enqueue(@event);
      _receivedEventSubject.OnNext(@event);
    }

    private async Task CommitBatchAsync(LocalStoreBatch batch, CancellationToken cancellationToken)
    {
      var commands = batch.Commands;

      if (_localStoreLog != null)
      {
        commands.ForEach(kv => _localStoreLog.AddAsync(LogEntryType.Debug, new CommandBatchCreated(kv.Key, kv.Value)));
      }

      // The tracker timelines are ensured and locked, and the locks are held until every
      // remaining timeline has been checked and written.
      using (var timelineLock = await _changeGenerator.LockAndGetTimelinesForUpdateAsync(cancellationToken)
               .ConfigureAwait(false))
      {
        ActiveTimelines = batch.Timelines = timelineLock.Timelines;
        // When two command groups yield the same timeline key, the later state overwrites the
        // earlier one, so only the last state for each key is written.
        var timelineStatesByKey = new Dictionary<string, LocalStoreChangeGeneratorTimelineState>();

        foreach (var kv in commands)
        {
          var timelineStates = await _changeGenerator.CreateChangesByTimelineKeyAsync(batch.Timelines, kv.Key, kv.Value, cancellationToken).ConfigureAwait(false);

          foreach (var timelineState in timelineStates)
          {
            timelineStatesByKey[timelineState.TimelineKey] = timelineState;
          }
        }

        // On a retry, timelines already marked committed by an earlier attempt of this batch are
        // skipped.
        var timelineKeys = timelineStatesByKey.Keys.Where(key => !batch.CommitedTimelineKeys.Contains(key)).ToArray();

        foreach (var timelineKey in timelineKeys)
        {
          var timelineState = timelineStatesByKey[timelineKey];

          // If the service already holds the state's last change id, an earlier attempt wrote
          // these changes even though it threw later, so the timeline is only marked as committed.
          if (await IsChangeCommitedAsync(timelineKey, timelineState.LastChangeId, cancellationToken).ConfigureAwait(false))
          {
            batch.CommitedTimelineKeys.Add(timelineKey);
            continue;
          }

          var timeline = batch.Timelines.First(t => t.TimelineKey == timelineKey);
          // Reassigned because the service returns the updated timeline, which is then passed to
          // the generator and used for the commit notice.
          timeline = await CommitChangesAsync(timeline, timelineState.Changes, cancellationToken).ConfigureAwait(false);
          // The generator's cached state is advanced only after the service write succeeded.
          _changeGenerator.CommitTimelineState(timeline, timelineState);

          batch.CommitedTimelineKeys.Add(timelineKey);

          _commitSubject.OnNext(CreateLocalStoreCommit(timeline, timelineState));
        }
      }
    }

    /// <summary>
    /// Commits again the batch whose commit failed (its committed timelines are skipped), then
    /// drops it.
    /// </summary>
    public async Task ClearCommittedAsync()
    {
      using (await _flushLock.LockAsync().ConfigureAwait(false))
      {
        if (_uncommitedBatch != null)
        {
          await CommitBatchAsync(_uncommitedBatch, CancellationToken.None).ConfigureAwait(false);
        }

        _uncommitedBatch = null;
      }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
      if (_eventTrackerSubscription == null)
      {
        return Task.FromResult(true);
      }

      // The tracker is stopped and the subscription disposed before the final flush, so no further
      // events are queued while it runs.
      _eventTracker.Stop();
      _eventTrackerSubscription.Dispose();
      _eventTrackerSubscription = null;

      var task = FlushAsync(TimeSpan.Zero, cancellationToken);

      if (_localStoreLog != null)
      {
        // The stop entry is written only after the final flush ends, and is skipped if the token
        // is cancelled first; a failed flush still fails the returned task.
        task = task.ContinueWith(t => { _localStoreLog.AddStopAsync(); return t; }, cancellationToken).Unwrap();
      }

      return task;
    }

    public void Dispose()
    {
      try
      {
        // Wait returns false on timeout; a flush that threw surfaces here as an exception and is
        // logged below.
        if (!StopAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(3)))
        {
          ApplicationLog.WriteError("Writer did not stop in time.");
        }
      }
      catch (Exception e)
      {
        ApplicationLog.WriteError(e);
      }
    }

    private LocalStoreCommit CreateLocalStoreCommit(Timeline timeline, LocalStoreChangeGeneratorTimelineState timelineState)
    {
      var timelineType = timeline.Schema.Type.Name;

      // Every activity delete in the changes is reported, including deletes of activities created
      // in the same batch.
      var deletedActivities = timelineState.Changes
        .Where(c => c.EntityType == Schema.EntityTypes.Activity && c.ChangeType == ChangeType.Delete)
        .Select(c => new LocalStoreActivityKey(timelineType, c.EntityId))
        .ToArray();

      // Only the last change of each activity counts: for activity 7 with an insert then an
      // update, the update supplies the interval; with an insert then a delete, it is left out
      // here and listed only as deleted.
      var storedActivities = timelineState.Changes.Where(c => c.EntityType == Schema.EntityTypes.Activity)
        .GroupBy(c => c.EntityId).Select(c => c.Last()).Where(c => c.ChangeType != ChangeType.Delete)
        .Select(c => new
                       {
                         ActivityId = c.EntityId,
                         TimeInterval = ActivityTimeInterval.Get(c.NewValues),
                         GroupKey = (string)timelineState.EntityKeyByEntityId[c.NewValues.GetValue<int>("groupId")]
                       })
        .Select(x => new LocalStoreActivity(x.ActivityId, timelineType, x.GroupKey, x.TimeInterval.Start, x.TimeInterval.End))
        .ToArray();

      return new LocalStoreCommit(deletedActivities, storedActivities);
    }

    private async Task<bool> IsChangeCommitedAsync(string timelineKey, RandomSequence changeId, CancellationToken cancellationToken)
    {
      // Returns true as soon as the service reports any change with this id for the timeline.
      var changes = await _timelineService.GetChangesAsync(timelineKey, new[] { changeId }, cancellationToken).ConfigureAwait(false);

      return changes.Changes.Any();
    }

    private async Task<Timeline> CommitChangesAsync(Timeline timeline, IEnumerable<Change> changes, CancellationToken cancellationToken)
    {
      // The device info task is waited on synchronously with Result, blocking this thread until it
      // completes.
      var environment = SystemEnvironment.CreateCurrent(
        SystemInfo.Current,
        _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).Result);

      await ExecuteTimelineServiceAsync(
        async ct => { timeline = await _timelineService.AddChangesAsync(timeline, changes, null, environment, true, ct).ConfigureAwait(false); },
        cancellationToken);

      return timeline;
    }

    /// <summary>
    /// Lazy iterator: nothing is dequeued until it is enumerated, and it stops at count or when the
    /// queue is empty.
    /// </summary>
    private IEnumerable<TrackerEvent> RemoveEventsFromUnprocessedQueue(int count)
    {
      var removedCount = 0;
      TrackerEvent @event;
      while (removedCount < count && _unprocessedEvents.TryDequeue(out @event))
      {
        yield return @event;
        removedCount++;
      }
    }

    private Task ExecuteTimelineServiceAsync(Func<CancellationToken, Task> asyncAction, CancellationToken cancellationToken)
    {
      return DoExecuteTimelineService(asyncAction, cancellationToken);
    }

    /// <summary>
    /// A DBConcurrencyException is logged and the action runs once more; if the second attempt
    /// throws, the exception propagates to the caller.
    /// </summary>
    private async Task DoExecuteTimelineService(Func<CancellationToken, Task> asyncAction, CancellationToken cancellationToken)
    {
      try
      {
        await asyncAction(cancellationToken).ConfigureAwait(false);
      }
      catch (DBConcurrencyException e)
      {
        ApplicationLog.WriteError(e);
        await asyncAction(cancellationToken).ConfigureAwait(false);
      }
    }
  }
}
