/*
 * Small helpers: one runs an action for each item, and one compares byte arrays with null taken
 * into account.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
	public static class EnumerableExtensions
	{
		public static void Each<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
				action(item);
		}

		public static bool IsEqualTo(this byte[] bytes, byte[] other)
		{
			// Two nulls are equal, and null against non-null is not. Otherwise lengths and every
			// byte must match.
			return bytes == null ? other == null : other != null && bytes.SequenceEqual(other);
		}
	}
}
