using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Normal.Realtime.Serialization
{
    public partial class RealtimeSet<TValue> : RealtimeModel, ICollection, IStreamWriter, IStreamReader, IEnumerable<TValue> where TValue : IModel, new()
    {
        #region Enums

        // Keys
        private enum Properties : uint
        {
            /// <summary>
            /// The key sits above every index a stored value can use, so a delta read can tell the
            /// set-update property apart from per-value property IDs. The order is not checked
            /// anywhere.
            /// </summary>
            SetUpdate = 268435455u
        }

        #endregion

        #region Delegates

        /// <summary>
        /// remote is true when the change came from the server during Read, and false when a local
        /// Add or Remove raised it.
        /// </summary>
        public delegate void ModelAdded(RealtimeSet<TValue> set, TValue model, bool remote);
        public delegate void ModelRemoved(RealtimeSet<TValue> set, TValue model, bool remote);

        #endregion

        #region Events

        public event ModelAdded modelAdded;
        public event ModelRemoved modelRemoved;

        #endregion

        #region Member Variables

        /// <summary>
        /// Holds only server-confirmed values, keyed by the index the server assigned. Local
        /// changes stay in _cache until the server confirms them.
        /// </summary>
        private Dictionary<uint, TValue> _storage;
        private LocalChangeCache<SetUpdate> _cache;

        #endregion

        #region Public API

        /// <summary>
        /// The base gets no properties, because the set serializes its own contents through the
        /// overrides in its IStreamWriter and IStreamReader parts.
        /// </summary>
        public RealtimeSet() : base(null, null)
        {
            _storage = new Dictionary<uint, TValue>();
            _cache = new LocalChangeCache<SetUpdate>(() => new SetUpdate(this));
        }

        /// <summary>
        /// Returns true only if the value was not already part of the set as seen locally. A null
        /// value throws rather than returning false.
        /// </summary>
        public bool Add(TValue value)
        {
            if (value == null)
            {
                throw new ArgumentException("Cannot store null value.");
            }

            // A pending local remove of the same value is simply cancelled. The value stays in
            // storage and no add operation is queued.
            if (_cache.localCache.UndoRemoveValueUpdateIfExists(value)) {
                CollectionUtilities.SetParentOnIModel(value, this);
                SafeDispatchModelAdded(value, false);
                return true;
            }

            // If we found an operation in the cache for this value then we return to the cache to
            // figure out what to do.
            bool foundInCache = false;
            bool wasSuccessfullyAdded = false;
            // Only the newest cache entry that mentions the value counts. Older in-flight entries
            // may have been overtaken by later local changes.
            _cache.IterateThroughCacheNewestFirst((entry) =>
            {
                bool cacheEntryWasSetToAddValue = false;
                if (entry.UpdateAddsOrRemovesValueFromSet(value, ref cacheEntryWasSetToAddValue))
                {
                    foundInCache = true;
                    // The newest pending operation already adds the value, so adding again is a
                    // duplicate, unless Remove flagged that add: then the flag is cleared and the
                    // value is back.
                    if (cacheEntryWasSetToAddValue)
                    {
                        var update = entry.updates.Find(u => EqualityComparer<TValue>.Default.Equals(u.value, value));
                        wasSuccessfullyAdded = update.shouldRemoveUpdateOnceConfirmed;
                        update.shouldRemoveUpdateOnceConfirmed = false;
                    }
                    else
                    {
                        // The newest pending operation removes the value, so a fresh add is queued
                        // in the local cache.
                        _cache.localCache.AddValueToSet(value);
                        wasSuccessfullyAdded = true;
                    }
                    return true;
                }

                return false;
            }, true);
            if (foundInCache)
            {
                if (wasSuccessfullyAdded)
                {
                    CollectionUtilities.SetParentOnIModel(value, this);
                    SafeDispatchModelAdded(value, false);
                }
                return wasSuccessfullyAdded;
            }

            // Finally we have to check the server-confirmed data in _storage to see if we
            // already have seen this value.
            if (_storage.ContainsValue(value))
            {
                return false;    // Value already exists
            }

            // The add is queued with key 0. The server assigns the real key when it confirms.
            _cache.localCache.AddValueToSet(value);

            CollectionUtilities.SetParentOnIModel(value, this);
            SafeDispatchModelAdded(value, false);
            return true;
        }

        /// <summary>
        /// Returns true only if the value was present as seen locally and is now gone.
        /// </summary>
        public bool Remove(TValue value)
        {
            // Test if the update was just added to the cache? If so, remove it and move on.
            if (_cache.localCache.UndoAddValueUpdateIfExists(value))  {
                CollectionUtilities.SetParentOnIModel(value, null);
                SafeDispatchModelRemoved(value, false);
                return true;
            }

            // If a remove exists in the cache, then we can just do the remove right here and now!
            bool cacheEntryModifiesValue = false;
            bool cacheEntryWasSetToAddValue = false;
            _cache.IterateThroughCacheNewestFirst((entry) => {
                // An add that is already in flight can't be withdrawn. It is flagged instead, so
                // Read removes the value again once the server confirms it.
                if (entry.SetUpdateToRemoveValueOnConfirmationFromServer(value, ref cacheEntryWasSetToAddValue))
                {
                    cacheEntryModifiesValue = true;
                    return true;
                }

                return false;
            }, true);
            if (cacheEntryModifiesValue)
            {
                if (cacheEntryWasSetToAddValue)
                {
                    CollectionUtilities.SetParentOnIModel(value, null);
                    SafeDispatchModelRemoved(value, false);
                }
                // False means the value was already pending removal, either by an in-flight remove
                // or by an add that was already flagged.
                return cacheEntryWasSetToAddValue;
            }

            // Check to see if we know about the value at all
            EqualityComparer<TValue> valueComparer = EqualityComparer<TValue>.Default;
            // Storage keys aren't known from the value, so the dictionary is scanned to find the
            // key that the remove operation has to carry.
            foreach (var pair in _storage)
            {
                if (valueComparer.Equals(value, pair.Value))
                {
                    _cache.localCache.RemoveValueFromSet(pair.Key, pair.Value);
                    CollectionUtilities.SetParentOnIModel(value, null);
                    SafeDispatchModelRemoved(value, false);
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Handler exceptions are logged and swallowed, so one bad listener can't abort an add,
        /// remove or read midway.
        /// </summary>
        private void SafeDispatchModelAdded(TValue value, bool remote)
        {
            try
            {
                this.modelAdded?.Invoke(this, value, remote);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        private void SafeDispatchModelRemoved(TValue value, bool remote)
        {
            try
            {
                this.modelRemoved?.Invoke(this, value, remote);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        #endregion
    }
}
