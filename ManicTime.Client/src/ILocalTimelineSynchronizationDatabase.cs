/*
 * Declares the local side of timeline synchronization. On top of the shared state and
 * public-change queries, it creates a replica of a timeline, deletes a timeline with a reason, and
 * reads or writes change batches against an expected last change id.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.SystemInformation;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client
{
	public interface ILocalTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
	{
		Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(
			string timelineKey,
			string name,
			ChangeLogSchemaType schemaType,
			SystemEnvironment homeEnvironment,
			int? lastMasterChangeSequence,
			CancellationToken cancellationToken);

		Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken);

		/// <summary>
		/// Returns at most maxChangeCount private changes.
		/// </summary>
		Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken);

		/// <summary>
		/// Takes the latest master change sequence as optional, so callers can pass null when it is
		/// unknown.
		/// </summary>
		Task<TimelineSynchronizationState> AddPublicChangesAsync(
			string timelineKey,
			RandomSequence expectedLastChangeId,
			Change[] changes,
			int? lastMasterChangeSequence,
			CancellationToken cancellationToken);
	}
}
