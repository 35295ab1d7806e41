using System.Collections.Generic;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Shared.Storage.Timelines;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// The commands of one flush, and how far their commit got.
    /// </summary>
    public class LocalStoreBatch
    {
        public List<KeyValuePair<TimelineCommandType, List<object>>> Commands { get; } = new List<KeyValuePair<TimelineCommandType, List<object>>>();

        /// <summary>
        /// The locked timelines the commit writes to.
        /// </summary>
        public Timeline[] Timelines { get; set; } = new Timeline[0];

        public HashSet<string> CommitedTimelineKeys { get; } = new HashSet<string>();
    }
}
