/*
 * Holds one page of timeline changes, the shape the server returns for GET changes.
 */
using ManicTime.Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client
{
	public class TimelineSynchroniationChanges
	{
		public Change[] Changes { get; set; }
	}
}
