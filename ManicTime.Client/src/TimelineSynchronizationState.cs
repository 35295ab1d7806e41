using ManicTime.Storage;

namespace ManicTime.Client
{
	/// <summary>
	/// One side's view of a timeline: its public change log's last change id, and the id of the
	/// master environment its public changes belong to.
	/// </summary>
	public class TimelineSynchronizationState
	{
		public string TimelineKey { get; set; }

		public string SchemaName { get; set; }

		public string EnvironmentId { get; set; }

		public RandomSequence LastChangeId { get; set; }
	}
}
