using System.Collections;
using System.Collections.Generic;

namespace Normal.Realtime.Serialization
{
    // Public API
    public partial class RealtimeSet<TValue>
    {
        #region ICollection

        /// <summary>
        /// This is an approximation. Every pending add counts +1 and every remove counts -1,
        /// flagged adds included. For example, 3 stored values plus one in-flight add that was
        /// later removed locally gives 4, while enumeration yields 3.
        /// </summary>
        public int Count
        {
            get
            {
                // We make a first approximation to count based off the server value.
                int count = _storage.Count;

                // Then we iterate overall all of the changes in our cache and check to see if
                // they would modify the count. If so, we simply count it in.
                _cache.ValueExistsInCache((entry) => {
                    count += entry.CalculateCountModifier();
                    // Return false as we don't have a definite answer
                    return false;
                }, false);

                return count;
            }
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            // The HashSet drops duplicates, so values are yielded once each and in no guaranteed
            // order.
            HashSet<TValue> uniqueValues = new HashSet<TValue>(_storage.Values);
            _cache.IterateThroughCacheOldestFirst((entry) =>
            {
                foreach (var update in entry.updates)
                {
                    if (update.operation == SetUpdate.Update.Operation.Add)
                    {
                        // Adds flagged for removal after confirmation have already been removed
                        // locally, so they are left out.
                        if (!update.shouldRemoveUpdateOnceConfirmed) {
                            uniqueValues.Add(update.value);
                        }
                    }
                    else if (update.operation == SetUpdate.Update.Operation.Remove)
                    {
                        // A remove carries its value, so it still applies when another client's
                        // remove of the same key has already left storage.
                        uniqueValues.Remove(update.value);
                    }
                }

                return false;
            }, false);
            foreach (TValue value in uniqueValues)
            {
                yield return value;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
