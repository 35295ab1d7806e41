/*
 * Serves as the local side of timeline sync, built on the timeline service, the timeline lock
 * service and a store of each timeline's home environment. Replicas are created with their home
 * recorded, incoming changes are appended to the public log under a timeline lock, and states
 * report the public log's last change id. Private changes are offered for upload only when the
 * private log continues from the public end. Each call that changes data returns a fresh state
 * read back from the store.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Synchronization;
using ManicTime.Shared.Storage.Timelines;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Client.Storage.Synchronization
{
	/// <summary>
	/// The local timeline store as one side of a sync. A replica's public changes are added in its
	/// home environment, a local master's in this device's.
	/// </summary>
	public class LocalTimelineSynchronizationDatabase : ILocalTimelineSynchronizationDatabase
	{
		/// <summary>
		/// This is the wait limit for the timeline lock taken while adding changes.
		/// </summary>
		private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);
		private readonly ITimelineService _timelineService;
		private readonly TimelineLockService _timelineLockService;
		private readonly IDeviceInfoReader _deviceInfoReader;
		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

		public LocalTimelineSynchronizationDatabase(ITimelineService timelineService, TimelineLockService timelineLockService,
			IDeviceInfoReader deviceInfoReader, TimelineEnvironmentDatabase timelineEnvironmentDatabase)
		{
			_timelineService = timelineService;
			_timelineLockService = timelineLockService;
			_deviceInfoReader = deviceInfoReader;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		}

		/// <summary>
		/// The name is not kept, and the replica starts empty: its changes come by download.
		/// </summary>
		public async Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(string timelineKey, string name, ChangeLogSchemaType schemaType,
			SystemEnvironment homeEnvironment, int? lastMasterChangeSequence, CancellationToken cancellationToken)
		{
			// The home is recorded before the timeline is created, so downloaded changes are later
			// added in that environment rather than this device's.
			_timelineEnvironmentDatabase.Set(timelineKey, homeEnvironment);
			await _timelineService.CreateTimelineAsync(new CreateTimeline { TimelineKey = timelineKey, SchemaName = schemaType.Name, SystemId = homeEnvironment.SystemId }, cancellationToken).ConfigureAwait(false);
			return await GetTimelineStateAsync(timelineKey, cancellationToken).ConfigureAwait(false);
		}

		public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken)
		{
			ApplicationLog.WriteInfo($"Deleting timeline {timelineKey}: {reason}");
			await _timelineService.DeleteTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			// Clearing the home means a timeline created later under the same key without one is
			// treated as a local master by AddPublicChangesAsync.
			_timelineEnvironmentDatabase.Set(timelineKey, null);
		}

		/// <summary>
		/// The first private changes; a private log that does not continue from expectedLastChangeId
		/// (the public log's end) is a conflict.
		/// </summary>
		public async Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken)
		{
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			// Without a private log there is nothing to upload, and the caller's loop ends on the
			// empty array.
			if (timeline.PrivateChangeLog == null)
				return new Change[0];
			// The static Equals treats two nulls as equal and null against a value as different.
			if (!Equals(timeline.PrivateChangeLog.ContinuesFrom, expectedLastChangeId))
				throw new TimelineSynchronizationException($"Timeline {timelineKey}: private changes continue from {timeline.PrivateChangeLog.ContinuesFrom}, not from {expectedLastChangeId}.");
			// Reading after the public end returns what follows it, which is the private changes.
			return (await _timelineService.GetNewChangesAsync(timelineKey, expectedLastChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false)).Changes.ToArray();
		}

		public async Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, Change[] changes,
			int? lastMasterChangeSequence, CancellationToken cancellationToken)
		{
			// Only this timeline is locked, for at most LockTimeout. The lock is released before
			// the state is read back.
			using (var timelineLock = await _timelineLockService.LockAndGetTimelinesForUpdateAsync(new[] { timelineKey }, LockTimeout, cancellationToken).ConfigureAwait(false))
			{
				// A timeline with no recorded home, meaning a local master, gets this device's
				// environment.
				var environment = _timelineEnvironmentDatabase.Get(timelineKey)
					?? SystemEnvironment.CreateCurrent(SystemInfo.Current, await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false));
				try
				{
					// Passing expectedLastChangeId lets the service reject changes when the log no
					// longer ends there.
					await _timelineService.AddChangesAsync(timelineLock.Timelines[0], changes, expectedLastChangeId, environment, false, cancellationToken).ConfigureAwait(false);
				}
				catch (DBConcurrencyException e)
				{
					// A concurrency clash becomes the same exception type as a remote 409, so the
					// caller's handler treats both as a sync conflict.
					throw new TimelineSynchronizationException(e.Message, e);
				}
			}
			return await GetTimelineStateAsync(timelineKey, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Null when the store has no such timeline.
		/// </summary>
		public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
		{
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			// The result is null when no timeline exists. EnvironmentId is null for a timeline
			// with no recorded home.
			return timeline == null ? null : new TimelineSynchronizationState
			{
				TimelineKey = timelineKey,
				SchemaName = timeline.Schema.Type.Name,
				EnvironmentId = _timelineEnvironmentDatabase.Get(timelineKey)?.Id,
				LastChangeId = timeline.PublicChangeLog.GetLastChangeId(),
			};
		}

		public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
		{
			var result = await _timelineService.GetNewChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
			// The store reads the private log after the public one: stop at the public log's end.
			var publicEnd = result.Timeline.PublicChangeLog.GetLastChangeId();
			// When afterChangeId is already the public end, everything the store returns is
			// private, so nothing is sent.
			var changes = Equals(afterChangeId, publicEnd) ? new Change[0] : result.Changes.ToArray();
			// Keeps changes up to and including the one at the public end. For p3, p4, x1 with end
			// p4, TakeWhile counts 1, and Take(2) keeps p3 and p4. If the end id never appears,
			// all changes are kept.
			return new TimelineSynchroniationChanges { Changes = changes.Take(changes.TakeWhile(c => !c.ChangeId.Equals(publicEnd)).Count() + 1).ToArray() };
		}
	}
}
