using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Storage.Synchronization
{
	/// <summary>
	/// Both sides of one timeline sync; EnvironmentId is the master environment that uploads expect.
	/// </summary>
	public class TimelineSynchronizationStates
	{
		public string TimelineKey { get; set; }

		public ChangeLogSchemaType SchemaType { get; set; }

		public string EnvironmentId { get; set; }

		public TimelineSynchronizationState Local { get; set; }

		public TimelineSynchronizationState Remote { get; set; }
	}
}
