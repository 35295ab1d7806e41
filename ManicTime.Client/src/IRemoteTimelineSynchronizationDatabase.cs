/*
 * Declares the server side of timeline synchronization. It reads the server's timeline state by
 * schema name and creates a master timeline, optionally read-only or overwriting an existing one.
 * It also appends public changes under a lock key, and releases that lock if it is still held.
 */
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client
{
	public interface IRemoteTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
	{
		Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken);

		Task<TimelineSynchronizationState> CreateTimelineMasterAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, bool isReadOnly, bool overwriteIfExists, CancellationToken cancellationToken);

		/// <summary>
		/// Besides the expected last change id, it takes the expected environment id and the lock
		/// key for the public change log.
		/// </summary>
		Task<TimelineSynchronizationState> AddPublicChangesAsync(
			string timelineKey,
			ChangeLogSchemaType schemaType,
			string expectedEnvironmentId,
			RandomSequence expectedLastChangeId,
			Change[] changes,
			string publicChangeLogLockKey,
			CancellationToken cancellationToken);

		Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken);
	}
}
