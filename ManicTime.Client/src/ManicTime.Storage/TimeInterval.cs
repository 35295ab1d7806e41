/*
 * Holds a start and an end that may each be open, tests overlap by local clock time, and
 * round-trips to a fixed 22-byte layout that activities store as an entity value.
 * ActivityTimeInterval reads those bytes back from EntityValues under FieldName and decodes them
 * with FromByteArray.
 */
using System;
using System.IO;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Storage
{
	public readonly struct TimeInterval : IEquatable<TimeInterval>
	{
		public TimeInterval(DateTimeOffset? start, DateTimeOffset? end)
		{
			Start = start;
			End = end;
		}

		public DateTimeOffset? Start { get; }

		public DateTimeOffset? End { get; }

		/// <summary>
		/// Compares the local clock times, whatever the offsets; an open end reaches forever.
		/// </summary>
		public bool LocalTimesIntersectWith(TimeInterval other)
		{
			// The comparisons are strict, so intervals that only touch do not intersect: with
			// [9:00,10:00) and [10:00,11:00), 10:00 < 10:00 is false. DateTime drops the offset,
			// so 10:00+02:00 and 10:00+00:00 count as the same moment here.
			return (Start == null || other.End == null || Start.Value.DateTime < other.End.Value.DateTime)
				&& (other.Start == null || End == null || other.Start.Value.DateTime < End.Value.DateTime);
		}

		public byte[] ToByteArray()
		{
			using (var stream = new MemoryStream())
			using (var writer = new BinaryWriter(stream))
			{
				// Each time is written as a presence flag (1 byte), local ticks (8) and offset
				// minutes (2), which is 11 bytes, so an interval is always 22. A null time writes
				// false, 0 and 0.
				foreach (var time in new[] { Start, End })
				{
					writer.Write(time.HasValue);
					writer.Write(time?.DateTime.Ticks ?? 0);
					// DateTimeOffset offsets are whole minutes, so the short holds them exactly.
					writer.Write((short)(time?.Offset.TotalMinutes ?? 0));
				}
				writer.Flush();
				return stream.ToArray();
			}
		}

		public static TimeInterval FromByteArray(byte[] bytes)
		{
			using (var reader = new BinaryReader(new MemoryStream(bytes)))
			{
				var times = new DateTimeOffset?[2];
				for (var i = 0; i < 2; i++)
				{
					var hasValue = reader.ReadBoolean();
					// Fields are read in the order ToByteArray writes them. Local ticks paired
					// with the stored offset rebuild the same value. A shorter array throws
					// EndOfStreamException.
					var ticks = reader.ReadInt64();
					var offset = reader.ReadInt16();
					times[i] = hasValue ? new DateTimeOffset(ticks, TimeSpan.FromMinutes(offset)) : (DateTimeOffset?)null;
				}
				return new TimeInterval(times[0], times[1]);
			}
		}

		/// <summary>
		/// DateTimeOffset equality compares the UTC instant, so 10:00+02:00 equals 08:00+00:00 here
		/// even though LocalTimesIntersectWith treats them as different clock times.
		/// </summary>
		public bool Equals(TimeInterval other) => Start == other.Start && End == other.End;

		public override bool Equals(object obj) => obj is TimeInterval other && Equals(other);

		public override int GetHashCode() => HashCode.Combine(Start, End);

		public static bool operator ==(TimeInterval left, TimeInterval right) => left.Equals(right);

		public static bool operator !=(TimeInterval left, TimeInterval right) => !left.Equals(right);
	}

	/// <summary>
	/// An activity keeps its start and end in one value, named FieldName, as TimeInterval bytes.
	/// </summary>
	public static class ActivityTimeInterval
	{
		public const string FieldName = "timeInterval";

		public static TimeInterval Get(EntityValues values) => TimeInterval.FromByteArray(values.GetValue<byte[]>(FieldName));

		public static TimeInterval GetActivityTimeInterval(this EntityValues values) => Get(values);
	}
}
