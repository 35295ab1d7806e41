/*
 * Writes local store events to a size-limited text log. Callers pass a LogEntryType and any
 * object, and the object's ToString becomes the entry text, which is why CommandBatchCreated
 * renders its commands as JSON there. Each entry gets a timestamp, and the file is rotated before
 * an append that would push it over the limit. The write happens synchronously under a lock, and
 * only then is an already completed task returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Oblatix.ManicTime.Shared;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public enum LogEntryType
    {
        Info,

        Debug,
    }

    public class CommandBatchCreated
    {
        public CommandBatchCreated(TimelineCommandType commandType, IEnumerable<object> commands)
        {
            CommandType = commandType;
            // The sequence is enumerated once here, so later changes to the source sequence do not
            // alter what is logged.
            Commands = commands.ToArray();
        }

        public TimelineCommandType CommandType { get; }

        public object[] Commands { get; }

        /// <summary>
        /// A copy of the shared app options that writes compact JSON and omits null properties, so
        /// each command stays on one line of the log.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(GlobalAppSettings.JsonOptions) { WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        /// <summary>
        /// Each command is serialized with its runtime type, so properties of derived command
        /// classes are written too. The output looks like: Command batch created (Type):
        /// Foo{"a":1}, Bar{}.
        /// </summary>
        public override string ToString() => $"Command batch created ({CommandType}): " + string.Join(", ", Commands.Select(c => c.GetType().Name + JsonSerializer.Serialize(c, c.GetType(), JsonOptions)));
    }

    /// <summary>
    /// The local store's log file: one line per entry, written in call order. A file that would
    /// grow past maxSize bytes becomes the older file (path.1, path.2, ... up to keptFiles) and a
    /// new one is begun.
    /// </summary>
    public class LocalStoreLog
    {
        private readonly string _path;
        private readonly long _maxSize;
        private readonly int _keptFiles;

        /// <param name="tempDir">Not needed: entries are appended in place.</param>
        public LocalStoreLog(string path, string tempDir, long maxSize, int keptFiles)
        {
            _path = path;
            _maxSize = maxSize;
            _keptFiles = keptFiles;
        }

        public Task AddStartAsync() => AddAsync(LogEntryType.Info, "Local store started.");

        public Task AddStopAsync() => AddAsync(LogEntryType.Info, "Local store stopped.");

        public Task AddAsync(LogEntryType type, object entry)
        {
            // The timestamp is local time with offset, to milliseconds, followed by the entry
            // type's name and the entry's ToString.
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {type} {entry}{Environment.NewLine}";
            // All writes through this instance take this lock, so the size check, the rotation and
            // the append happen as one step.
            lock (_path)
            {
                var file = new FileInfo(_path);
                // The check counts the new line's UTF-8 bytes: with maxSize 1000, a 980-byte file
                // and a 30-byte line, the file is rotated first. A missing file is never rotated,
                // so a single line longer than maxSize is still written to a fresh file.
                if (file.Exists && file.Length + Encoding.UTF8.GetByteCount(line) > _maxSize)
                {
                    // Files move from oldest to newest so that none is overwritten before it has
                    // moved. With keptFiles 3, path.2 replaces path.3, then path.1 moves to
                    // path.2.
                    for (var i = _keptFiles; i > 1; i--)
                        if (File.Exists($"{_path}.{i - 1}"))
                            File.Move($"{_path}.{i - 1}", $"{_path}.{i}", true);
                    // With keptFiles 0 no older file is kept, and the full log is simply deleted.
                    if (_keptFiles > 0)
                        File.Move(_path, _path + ".1", true);
                    else
                        File.Delete(_path);
                }
                File.AppendAllText(_path, line);
            }
            // All the work has already been done synchronously.
            return Task.CompletedTask;
        }
    }
}
