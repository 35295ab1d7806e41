using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Shared.Storage.Timelines
{
	/// <summary>
	/// The local timeline store. A timeline's changes are read in log order: the public log, then
	/// the private log.
	/// </summary>
	public interface ITimelineService
	{
		Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default);

		/// <summary>
		/// Null when the store has no timeline with that key.
		/// </summary>
		Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

		Task<LocalStoreTimeline[]> GetLocalStoreTimelinesAsync(CancellationToken cancellationToken = default);

		/// <summary>
		/// At most maxChangeCount changes after the given change id (null: from the first), with
		/// the timeline as it was read.
		/// </summary>
		Task<TimelineChanges> GetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken);

		Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken);

		Task<Change> GetLastChangeByEntityKeyAsync(string timelineKey, EntityType entityType, string entityKey, CancellationToken cancellationToken);

		/// <summary>
		/// Appends to the private log, or with privateChangeLog false to the public log, which then
		/// drops the same changes from the private log. Throws DBConcurrencyException when the
		/// log's last change id is not expectedLastChangeId (null: the given timeline's).
		/// </summary>
		Task<Timeline> AddChangesAsync(Timeline timeline, IEnumerable<Change> changes, RandomSequence expectedLastChangeId, SystemEnvironment environment, bool privateChangeLog, CancellationToken cancellationToken);

		Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken = default);

		Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);
	}

	public interface ITimelineIndexService
	{
		/// <summary>
		/// Brings the named index of the change log up to the given sequence in the background.
		/// </summary>
		void StartUpdatingIndex(string changeLogKey, ChangeLogSchema schema, string indexName, int sequence);
	}
}
