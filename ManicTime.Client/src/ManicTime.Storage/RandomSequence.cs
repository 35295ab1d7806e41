using System;
using System.Text.Json.Serialization;

namespace ManicTime.Storage
{
	/// <summary>
	/// A change id: a sequence number that grows by one with each change, and a random part, so
	/// that two stores that number their changes alike still give different ids.
	/// </summary>
	public sealed class RandomSequence : IEquatable<RandomSequence>
	{
		[JsonConstructor]
		public RandomSequence(int sequence, int random)
		{
			Sequence = sequence;
			Random = random;
		}

		public int Sequence { get; }

		public int Random { get; }

		public bool Equals(RandomSequence other) => other != null && other.Sequence == Sequence && other.Random == Random;

		public override bool Equals(object obj) => Equals(obj as RandomSequence);

		public override int GetHashCode() => HashCode.Combine(Sequence, Random);

		public override string ToString() => $"{Sequence}.{Random}";
	}

	public static class RandomSequenceExtensions
	{
		/// <summary>
		/// The id after this one; null stands before the first id, so null.Next() has sequence 1.
		/// </summary>
		public static RandomSequence Next(this RandomSequence sequence)
		{
			return new RandomSequence((sequence?.Sequence ?? 0) + 1, System.Random.Shared.Next());
		}
	}
}
