/*
 * Writes lines with a timestamp and a level to standard error. A shared lock makes each write
 * finish before the next starts.
 */
using System;

namespace Oblatix.ManicTime.Shared.Logging
{
	/// <summary>
	/// The application log, written to standard error.
	/// </summary>
	public static class ApplicationLog
	{
		private static readonly object SyncRoot = new object();

		public static void WriteInfo(string message) => Write("INFO", message);

		public static void WriteError(string message) => Write("ERROR", message);

		/// <summary>
		/// A null exception writes the level with an empty message.
		/// </summary>
		public static void WriteError(Exception exception) => Write("ERROR", exception?.ToString());

		private static void Write(string level, string message)
		{
			lock (SyncRoot)
			{
				// The timestamp is local time to the millisecond and carries no offset.
				Console.Error.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
			}
		}
	}
}
