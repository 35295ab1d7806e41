// Stand-in for the event tracker: the operating system's window and idle tracking is not
// available here, so the tracker events are read as text, one per line (from standard input in
// the program). A line is "TIME EVENT [ARGUMENTS]", TIME an ISO 8601 time (e.g.
// 2025-03-01T09:00:00+01:00) or "now":
//   TIME app APPLICATION [| TITLE [| DOCUMENT [| DOCUMENT_TYPE]]]
//       the application (with that window title and document; type WebSite or File) becomes active
//   TIME continue    the active activity goes on until TIME
//   TIME discard     the active activity is removed
// A line it cannot read is reported to the application log and skipped.
using System;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using Oblatix.ManicTime.Shared.Logging;

namespace EventTrackerStub
{
    public class LineEventTracker : IEventTracker
    {
        private readonly Subject<TrackerEvent> _events = new Subject<TrackerEvent>();
        private volatile bool _started;

        public IObservable<TrackerEvent> Observe() => _events;

        public void Start() => _started = true;

        public void Stop() => _started = false;

        /// <summary>
        /// Reports the events of the reader's lines while started, until the reader ends.
        /// </summary>
        public async Task RunAsync(TextReader reader)
        {
            string line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var trackerEvent = Parse(line);
                if (trackerEvent == null)
                    ApplicationLog.WriteError("Tracker line not read, skipped: " + line);
                else if (_started)
                    _events.OnNext(trackerEvent);
            }
        }

        private static TrackerEvent Parse(string line)
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !DateTimeOffset.TryParse(parts[0] == "now" ? DateTimeOffset.Now.ToString("o") : parts[0], out var time))
                return null;
            var arguments = parts.Length > 2 ? parts[2].Split('|').Select(a => a.Trim()).Select(a => a.Length == 0 ? null : a).ToArray() : new string[0];
            switch (parts[1])
            {
                case "app" when arguments.Length is >= 1 and <= 4 && arguments[0] != null:
                    return new ApplicationActivated { Time = time, Application = arguments[0], Title = arguments.ElementAtOrDefault(1), Document = arguments.ElementAtOrDefault(2), DocumentType = arguments.ElementAtOrDefault(3) };
                case "continue" when arguments.Length == 0:
                    return new ActivityContinued { Time = time };
                case "discard" when arguments.Length == 0:
                    return new ActivityDiscarded { Time = time };
                default:
                    return null;
            }
        }
    }
}
