using System;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;

namespace ManicTime.Client.Tracker.EventTracking
{
    /// <summary>
    /// Reports what the user is doing; Start makes it report the current activity again.
    /// </summary>
    public interface IEventTracker
    {
        IObservable<TrackerEvent> Observe();

        void Start();

        void Stop();
    }
}
