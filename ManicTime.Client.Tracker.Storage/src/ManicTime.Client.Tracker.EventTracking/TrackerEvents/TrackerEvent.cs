using System;

namespace ManicTime.Client.Tracker.EventTracking.TrackerEvents
{
    public abstract class TrackerEvent
    {
        public DateTimeOffset Time { get; set; }
    }

    /// <summary>
    /// An application, and optionally a document in it, became active at Time; the activity before
    /// it ends there.
    /// </summary>
    public class ApplicationActivated : TrackerEvent
    {
        public string Application { get; set; }

        public string Title { get; set; }

        public string Document { get; set; }

        /// <summary>
        /// A DocumentTypes value.
        /// </summary>
        public string DocumentType { get; set; }
    }

    /// <summary>
    /// The active activity goes on until Time.
    /// </summary>
    public class ActivityContinued : TrackerEvent
    {
    }

    /// <summary>
    /// The active activity did not happen (for example the user was away all along): it is removed.
    /// </summary>
    public class ActivityDiscarded : TrackerEvent
    {
    }
}
