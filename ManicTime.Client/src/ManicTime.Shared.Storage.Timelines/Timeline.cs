using System.Collections.Generic;
using System.Text.Json.Serialization;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Shared.Storage.Timelines
{
	/// <summary>
	/// A timeline as the store saw it when it was read: its public change log, which is shared
	/// through the server, and its private change log of local changes not yet published, which
	/// continues from a point of the public one.
	/// </summary>
	public class Timeline
	{
		public string TimelineKey { get; set; }

		[JsonIgnore]
		public string Id => TimelineKey;

		public string SchemaId { get; set; }

		public bool Encrypted { get; set; }

		public ChangeLogSchema Schema { get; set; }

		public string OwnerId { get; set; }

		public string SystemId { get; set; }

		public ChangeLog PublicChangeLog { get; set; } = new ChangeLog();

		public ChangeLog PrivateChangeLog { get; set; }

		[JsonIgnore]
		public string PublicChangeLogKey => TimelineKey + "/public";

		[JsonIgnore]
		public string PrivateChangeLogKey => TimelineKey + "/private";

		public RandomSequence GetLastChangeId() => PrivateChangeLog?.GetLastChangeId() ?? PublicChangeLog.GetLastChangeId();
	}

	public class ChangeLog
	{
		public RandomSequence ContinuesFrom { get; set; }

		/// <summary>
		/// The first and last change of the log; null while it holds none.
		/// </summary>
		public ChangeRange CommitedRange { get; set; }

		public RandomSequence GetLastChangeId() => CommitedRange?.To ?? ContinuesFrom;
	}

	public class ChangeRange
	{
		public RandomSequence From { get; set; }

		public RandomSequence To { get; set; }
	}

	public class TimelineChanges
	{
		public TimelineChanges(Timeline timeline, IReadOnlyList<Change> changes)
		{
			Timeline = timeline;
			Changes = changes;
		}

		public Timeline Timeline { get; }

		public IReadOnlyList<Change> Changes { get; }
	}

	public class CreateTimeline
	{
		/// <summary>
		/// Null gives the timeline a new key.
		/// </summary>
		public string TimelineKey { get; set; }

		public string SchemaName { get; set; }

		public string OwnerId { get; set; }

		public string SystemId { get; set; }

		public IEnumerable<Change> Changes { get; set; } = new Change[0];
	}

	/// <summary>
	/// A timeline that the local store is set to keep (setting localStore.timelines).
	/// </summary>
	public class LocalStoreTimeline
	{
		public string SchemaName { get; set; }
	}

	public class TimelineSavedEvent
	{
		public TimelineSavedEvent(Timeline timelineAfterSave)
		{
			TimelineAfterSave = timelineAfterSave;
		}

		public Timeline TimelineAfterSave { get; }
	}
}
