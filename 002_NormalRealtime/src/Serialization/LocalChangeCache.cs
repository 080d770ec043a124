/*
 * Holds one pending local change of type T and a FIFO queue of changes already sent under update
 * IDs, so reads can see values not yet confirmed. Callers change the pending entry through
 * UpdateLocalCache. PushLocalCacheToInflight moves it onto the queue with an ID and starts a fresh
 * entry from the factory, or default if there is none. RemoveUpdateFromInflight drops queued
 * entries up to an acknowledged ID. The lookups search the local entry first and then inflight
 * entries newest to oldest, and inflightOnly skips the local entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Normal.Realtime.Serialization
{
    public class LocalChangeCache<T>
    {
        public T                 localCache => _localCache;

        /// <summary>
        /// Created on the first push and null until then, which is why every reader checks it for
        /// null.
        /// </summary>
        private Queue<InflightUpdate> _inflightUpdates;
        private T                     _localCache;
        private Func<T>               _initializeLocalCache;

        /// <summary>
        /// Without a factory, the local cache stays default(T), which is null for reference types,
        /// both now and after each reset.
        /// </summary>
        public LocalChangeCache()
        {
        }

        public LocalChangeCache(Func<T> initializeLocalCache)
        {
            _initializeLocalCache = initializeLocalCache;
            ResetLocalCache();
        }

        /// <summary>
        /// With a factory each reset gets a fresh T, so a reference-type entry already pushed is
        /// not shared with the new local one.
        /// </summary>
        private void ResetLocalCache()
        {
            if (_initializeLocalCache != null)
                _localCache = _initializeLocalCache();
            else
                _localCache = default;
        }

        /// <summary>
        /// Returns the entry just queued. Removal works from the front, so IDs are expected to be
        /// pushed in increasing order.
        /// </summary>
        public T PushLocalCacheToInflight(uint updateID)
        {
            if (_inflightUpdates == null)
                _inflightUpdates = new Queue<InflightUpdate>();

            var update = _localCache;
            _inflightUpdates.Enqueue(new InflightUpdate(updateID, update));

            ResetLocalCache();

            return update;
        }

        /// <summary>
        /// With queued IDs 3, 4, 5, an ack of 4 dequeues 3 and 4 and returns 4's entry, leaving 5.
        /// An ack of 2 dequeues nothing and returns default. An ack of 6 empties the queue, returns
        /// 5's entry and logs the error because 3 &lt; 6. An empty or never-created queue returns
        /// default.
        /// </summary>
        public T RemoveUpdateFromInflight(uint updateID)
        {
            if (_inflightUpdates == null || _inflightUpdates.Count == 0)
                return default;

            var nextUpdate = _inflightUpdates.Peek();
            // The front is older than the ack, meaning earlier entries were never acknowledged on
            // their own. They are logged and then drained by the loop.
            if (nextUpdate.updateID < updateID)
                Debug.LogError($"Uh oh! We received a model update with a update ID newer than what's next in the queue ({updateID}, {nextUpdate.updateID}). Dequeing until we hit the correct number.");

            T dequeuedUpdate = default;
            while (nextUpdate.updateID <= updateID)
            {
                dequeuedUpdate = _inflightUpdates.Dequeue().update;

                if (_inflightUpdates.Count > 0)
                    nextUpdate = _inflightUpdates.Peek();
                else
                {
                    // We just dqeued the last update, so we're done
                    break;
                }
            }

            return dequeuedUpdate;
        }

        public void Clear()
        {
            if (_inflightUpdates != null)
                _inflightUpdates.Clear();
            
            ResetLocalCache();
        }

        /// <summary>
        /// The lambda returns the new value, so this also works when T is a value type that could
        /// not be changed in place.
        /// </summary>
        public void UpdateLocalCache(Func<T,T> lambda)
        {
            _localCache = lambda(_localCache);
        }

        /// <summary>
        /// The first entry whose checkIfValueSet returns true supplies the value, so the newest
        /// write wins. When nothing matches, value keeps what the caller passed in and the method
        /// returns false.
        /// </summary>
        public bool LookForValueInCache<TValue>(Func<T,bool> checkIfValueSet,
                                                Func<T,TValue> getValue,
                                                ref TValue value,
                                                bool inflightOnly = false)
        {
            // Check the local cache
            if (!inflightOnly && RetrieveValueFromCacheEntry(_localCache, checkIfValueSet, getValue, ref value))
                return true;

            // Check any inflight updates
            if (_inflightUpdates != null)
            {
                // LINQ Reverse buffers the queue so it can walk it newest first; the queue itself
                // is not reordered.
                foreach (var update in _inflightUpdates.Reverse())
                    if (RetrieveValueFromCacheEntry(update.update, checkIfValueSet, getValue, ref value))
                        return true;
            }

            return false;
        }

        /// <summary>
        /// Always includes the local cache, and returns defaultValue when no entry has the value
        /// set.
        /// </summary>
        public TValue LookForValueInCache<TValue>(TValue defaultValue,
                                                  Func<T,bool> checkIfValueSet,
                                                  Func<T,TValue> getValue)
        {
            var value = defaultValue;
            LookForValueInCache(checkIfValueSet, getValue, ref value);
            return value;
        }

        /// <summary>
        /// Uses the same search order as LookForValueInCache, but only reports whether the value
        /// was found.
        /// </summary>
        public bool ValueExistsInCache(Func<T,bool> checkIfValueSet, bool inflightOnly = false)
        {
            // Check the local cache
            if (!inflightOnly && checkIfValueSet(_localCache))
                return true;

            // Check any inflight updates
            if (_inflightUpdates != null)
            {
                foreach (var inflightUpdate in _inflightUpdates.Reverse())
                    if (checkIfValueSet(inflightUpdate.update))
                        return true;
            }

            return false;
        }

        /// <summary>
        /// Walks from the queue front to its back, then the local entry. If the callback returns
        /// true on an inflight entry, the walk ends and the local entry is skipped. The result of
        /// the final local call is ignored.
        /// </summary>
        public void IterateThroughCacheOldestFirst(Func<T,bool> operateOnEntry, bool inflightOnly = false)
        {
            // Check any inflight updates
            if (_inflightUpdates != null)
            {
                foreach (var update in _inflightUpdates)
                    if (operateOnEntry(update.update))
                        return;
            }

            // Check the local cache
            if (!inflightOnly) operateOnEntry(_localCache);
        }

        /// <summary>
        /// The callback returns true to stop the walk, on the local cache as on an inflight entry,
        /// so the newest entry that mentions a key wins.
        /// </summary>
        public void IterateThroughCacheNewestFirst(Func<T,bool> operateOnEntry, bool inflightOnly = false)
        {
            // Check the local cache
            if (!inflightOnly && operateOnEntry(_localCache)) return;

            // Check any inflight updates
            if (_inflightUpdates != null)
            {
                foreach (var update in _inflightUpdates.Reverse())
                    if (operateOnEntry(update.update))
                        break;
            }
        }

        private bool RetrieveValueFromCacheEntry<TValue>(T entry,
                                                         Func<T,bool> checkIfValueSet,
                                                         Func<T,TValue> getValue,
                                                         ref TValue foundValue)
        {
            // Is the value was set in this update?
            if (checkIfValueSet(entry))
            {
                // The value was set! Grab it and break to the end
                foundValue = getValue(entry);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pairs an update ID with the entry that was pushed under it.
        /// </summary>
        private readonly struct InflightUpdate
        {
            public readonly uint updateID;
            public readonly T    update;

            public InflightUpdate(uint updateID, T update)
            {
                this.updateID = updateID;
                this.update   = update;
            }
        }
    }
}
