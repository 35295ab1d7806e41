/*
 * Keeps change-log indexes of timelines up to date on the client. Start subscribes to
 * timeline-saved events, waits five seconds, then starts index updates for every existing
 * timeline. Each later save starts updates for the saved timeline. The subscription field doubles
 * as the running flag. Stop disposes and clears it, and both the delayed startup pass and any
 * event arriving afterwards check it and do nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Shared.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;

namespace ManicTime.Client.Storage.Timelines
{
	public class ClientTimelineIndexUpdateService
	{
		private readonly ITimelineService _timelineService;
		private readonly ITimelineIndexService _timelineIndexService;
		private readonly IObservable<TimelineSavedEvent> _timelineSavedObservable;
		/// <summary>
		/// Null whenever the service is stopped or not yet started; checked before any index work.
		/// </summary>
		private IDisposable _timelineSavedSubscription;

		public ClientTimelineIndexUpdateService(
			ITimelineService timelineService,
			ITimelineIndexService timelineIndexService,
			IObservable<TimelineSavedEvent> timelineSavedObservable)
		{
			_timelineService = timelineService;
			_timelineIndexService = timelineIndexService;
			_timelineSavedObservable = timelineSavedObservable;
		}

		/// <summary>
		/// Runs as async void, so callers get control back after subscribing, and the delayed pass
		/// runs later on its own.
		/// </summary>
		public async void Start()
		{
			_timelineSavedSubscription = _timelineSavedObservable.Subscribe(OnTimelineSaved);
			await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
			// Stop may have run during the five-second wait; in that case the startup pass is
			// skipped.
			if (_timelineSavedSubscription == null)
			{
				return;
			}
			var timelines = await _timelineService.GetTimelinesAsync(CancellationToken.None).ConfigureAwait(false);
			timelines.Each(StartUpdatingTimelineIndexes);
		}

		public void Stop()
		{
			_timelineSavedSubscription?.Dispose();
			_timelineSavedSubscription = null;
		}

		private void OnTimelineSaved(TimelineSavedEvent timelineSaved)
		{
			if (timelineSaved.TimelineAfterSave != null)
			{
				StartUpdatingTimelineIndexes(timelineSaved.TimelineAfterSave);
			}
		}

		private void StartUpdatingTimelineIndexes(Timeline timeline)
		{
			if (_timelineSavedSubscription == null)
			{
				return;
			}
			// With no private change log, only the entity-key index of the public log is updated,
			// and only once it has a committed range.
			if (timeline.PrivateChangeLog == null)
			{
				if (timeline.PublicChangeLog.CommitedRange != null)
				{
					_timelineIndexService.StartUpdatingIndex(timeline.PublicChangeLogKey, timeline.Schema, ChangeLogEntityKeyIndex.Name, timeline.PublicChangeLog.CommitedRange.To.Sequence);
				}
			}
			else
			{
				if (timeline.PublicChangeLog.CommitedRange != null)
				{
					_timelineIndexService.StartUpdatingIndex(timeline.PublicChangeLogKey, timeline.Schema, ChangeLogEntityChangeByEntityIdIndex.Name, timeline.PublicChangeLog.CommitedRange.To.Sequence);
					// The entity-key index targets the sequence the private log continues from,
					// falling back to the public log's committed end. For example, ContinuesFrom
					// at 40 and public committed end at 55 gives 40.
					_timelineIndexService.StartUpdatingIndex(timeline.PublicChangeLogKey, timeline.Schema, ChangeLogEntityKeyIndex.Name, timeline.PrivateChangeLog.ContinuesFrom?.Sequence ?? timeline.PublicChangeLog.CommitedRange.To.Sequence);
					_timelineIndexService.StartUpdatingIndex(timeline.PublicChangeLogKey, timeline.Schema, ChangeLogEntityReferenceCountIndex.Name, timeline.PublicChangeLog.CommitedRange.To.Sequence);
				}
				// Only this index is built on the private change log key; the three above all use
				// the public key.
				if (timeline.PrivateChangeLog.CommitedRange != null)
				{
					_timelineIndexService.StartUpdatingIndex(timeline.PrivateChangeLogKey, timeline.Schema, ChangeLogEntityChangeByEntityTypeAndIdIndex.Name, timeline.PrivateChangeLog.CommitedRange.To.Sequence);
				}
			}
		}
	}
}
