using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Helpers;

namespace ManicTime.Shared.Storage.Timelines
{
	/// <summary>
	/// One lock per key, within this process.
	/// </summary>
	public class TimelineLockService
	{
		private readonly AsyncLockWithKey _locks = new AsyncLockWithKey(false);
		private readonly ITimelineService _timelineService;

		public TimelineLockService(ITimelineService timelineService)
		{
			_timelineService = timelineService;
		}

		public Task<IDisposable> LockAsync(TimelineLockKey key, CancellationToken cancellationToken) => _locks.LockAsync(key.ToString(), cancellationToken);

		/// <summary>
		/// Locks the timelines (in key order, so two callers cannot deadlock) and reads them. A lock
		/// not had within the timeout ends in a TimeoutException, and the locks taken are released.
		/// </summary>
		public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(string[] timelineKeys, TimeSpan timeout, CancellationToken cancellationToken)
		{
			var locks = new List<IDisposable>();
			try
			{
				using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
				{
					timeoutSource.CancelAfter(timeout);
					foreach (var key in timelineKeys.Distinct().OrderBy(k => k, StringComparer.Ordinal))
						locks.Add(await LockAsync(new TimelineLockKey(TimelineLockKey.ShareNamespaces.Timeline, key), timeoutSource.Token).ConfigureAwait(false));
				}
				var timelines = new List<Timeline>();
				foreach (var key in timelineKeys)
					timelines.Add(await _timelineService.GetTimelineAsync(key, cancellationToken).ConfigureAwait(false));
				return new MultiTimelineLock(timelines.ToArray(), locks);
			}
			catch (Exception e)
			{
				locks.Each(l => l.Dispose());
				if (e is OperationCanceledException && !cancellationToken.IsCancellationRequested)
					throw new TimeoutException($"Timelines not locked within {timeout}.", e);
				throw;
			}
		}
	}

	public class MultiTimelineLock : IDisposable
	{
		private readonly IEnumerable<IDisposable> _locks;

		public MultiTimelineLock(Timeline[] timelines, IEnumerable<IDisposable> locks)
		{
			Timelines = timelines;
			_locks = locks;
		}

		public Timeline[] Timelines { get; }

		public void Dispose() => _locks.Each(l => l.Dispose());
	}

	public class TimelineLockKey
	{
		private readonly string _key;

		public TimelineLockKey(string shareNamespace, string shareId)
		{
			_key = shareNamespace + "/" + shareId;
		}

		public override string ToString() => _key;

		public static class ShareNamespaces
		{
			public const string Tracker = "Tracker";

			/// <summary>
			/// A timeline's own lock; its share id is the timeline key.
			/// </summary>
			public const string Timeline = "Timeline";
		}

		public static class ShareIds
		{
			public const string TrackerTimeline = "TrackerTimeline";
		}
	}
}
