/*
 * Looks up a timeline by key; TimelineService returns null for unknown keys.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Shared.Storage.Timelines.Caching
{
	public interface ITimelineCache
	{
		Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
	}
}
