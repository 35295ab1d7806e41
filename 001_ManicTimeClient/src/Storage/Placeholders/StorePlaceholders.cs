// Placeholder so part 1 builds while the store is written; replaced by the real classes.
using System;
using System.Threading;
using System.Threading.Tasks;
namespace ManicTime.Shared.Storage.Timelines
{
	public class TimelineLockService { public Task<IDisposable> LockAsync(TimelineLockKey key, CancellationToken ct) => throw new NotImplementedException(); public Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(string[] timelineKeys, TimeSpan timeout, CancellationToken ct) => throw new NotImplementedException(); }
	public class MultiTimelineLock : IDisposable { public Timeline[] Timelines { get; } public void Dispose() { } }
	public class TimelineLockKey { public TimelineLockKey(string shareNamespace, string shareId) { } public static class ShareNamespaces { public const string Tracker = "Tracker"; } public static class ShareIds { public const string TrackerTimeline = "TrackerTimeline"; } }
}
