/*
 * Lets a KeyValuePair deconstruct into key and value, as in foreach (var (k, v) in dict).
 */
using System.Collections.Generic;

namespace Normal.Realtime.Utility {
	public static class Extensions {

		public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> source, out TKey key, out TValue value) {
			key = source.Key;
			value = source.Value;
		}

	}

}
