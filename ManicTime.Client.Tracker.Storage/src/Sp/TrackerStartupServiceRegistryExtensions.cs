/*
 * Adds SystemEventTrackingService to the startup service registry and returns the same registry,
 * so further registrations can be chained.
 */
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.Tracker.Storage.Sp
{
    public static class TrackerStartupServiceRegistryExtensions
    {
        public static IStartupServiceRegistry AddTrackerServices(this IStartupServiceRegistry startupServiceRegistry)
        {
            return startupServiceRegistry.Add<Storage.LocalStoreWriting.SystemEventTrackingService>();
        }
    }
}
