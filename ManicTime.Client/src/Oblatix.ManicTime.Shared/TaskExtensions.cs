using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared
{
	public static class TaskExtensions
	{
		/// <summary>
		/// Lets a task run on without being awaited; a failure is written to the application log.
		/// </summary>
		public static void Forget(this Task task)
		{
			task.ContinueWith(t => ApplicationLog.WriteError(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
		}
	}
}
