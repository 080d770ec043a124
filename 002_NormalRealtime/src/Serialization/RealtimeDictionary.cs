using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Normal.Realtime.Serialization
{
    /// <summary>
    /// Dictionaries are used to synchronize a dictionary of models.
    /// </summary>
    public class RealtimeDictionary<TValue> : RealtimeModel, ICollection, IStreamWriter, IStreamReader, IEnumerable<KeyValuePair<uint, TValue>>, IEnumerable where TValue : IModel, new()
    {
        private enum Properties : uint
        {
            /// <summary>
            /// The reserved property ID for the batch of pending changes, 2^28 - 1 = 268435455.
            /// Keys are written as property IDs on the same stream, so every key must stay below it
            /// or it would collide with this ID.
            /// </summary>
            DictionaryUpdate    = (1u << 28) - 1u,
        }

        //--------------------------------------------------------------------------------------------
        // Internal
        //--------------------------------------------------------------------------------------------

        private Dictionary<uint, TValue> _storage;

        private class DictionaryUpdate : IModel, IStreamWriter, IStreamReader
        {
            public class Update : IModel, IStreamWriter, IStreamReader
            {
                public enum Operation : uint
                {
                  Add       = 0,
                  Remove    = 1
                };

                private readonly RealtimeDictionary<TValue> _collection;

                public bool createdByServer = false;
                public Operation operation;
                public uint key;
                public TValue value;

                public Update(RealtimeDictionary<TValue> collection, bool createdByServer)
                {
                    _collection = collection;
                    this.createdByServer = createdByServer;
                }

                public Update(RealtimeDictionary<TValue> collection, Operation operation, uint key, TValue value)
                {
                    _collection = collection;
                    this.operation = operation;
                    this.key = key;
                    this.value = value;
                }

                public int WriteLength(StreamContext context)
                {
                    // Add and remove operations have no delta form; they are sent whole or not at
                    // all.
                    if (context.deltaUpdatesOnly)
                        return 0;

                    var sizeInBytes = 0;
                    // Writes the property IDs in the same order as Write: 0 for the operation, 1
                    // for the key, 2 for the model. A remove carries no model.
                    sizeInBytes += WriteStream.WriteVarint32Length(0, (uint)operation);

                    if (operation == Operation.Add) {
                        sizeInBytes += WriteStream.WriteVarint32Length(1, key);
                        sizeInBytes += WriteStream.WriteModelLength(2, value, context, false);
                    } else if (operation == Operation.Remove) {
                        sizeInBytes += WriteStream.WriteVarint32Length(1, key);
                    }

                    return sizeInBytes;
                }

                public void Write(WriteStream stream, StreamContext context)
                {
                    if (context.deltaUpdatesOnly)
                        return;

                    stream.WriteVarint32(0, (uint)operation);

                    if (operation == Operation.Add) {
                        stream.WriteVarint32(1, key);
                        stream.WriteModel(2, value, context, false);
                    } else if (operation == Operation.Remove) {
                        stream.WriteVarint32(1, key);
                    }
                }

                public void Read(ReadStream stream, StreamContext context)
                {
                    if (context.deltaUpdatesOnly)
                        return;

                    while (stream.ReadNextPropertyID(out var propertyID))
                    {
                        switch (propertyID)
                        {
                            case 0:
                                operation = (Operation)stream.ReadVarint32();
                                break;
                            case 1:
                                key = stream.ReadVarint32();
                                break;
                            case 2:
                                // The model is created on first read and parented to the
                                // dictionary before it is filled in.
                                if (value == null) {
                                    value = new TValue();
                                    CollectionUtilities.SetParentOnIModel(value, _collection);
                                }

                                stream.ReadModel(value, context, false);
                                break;
                            default:
                                stream.SkipProperty();
                                break;
                        }
                    }
                }
            }

            private readonly RealtimeDictionary<TValue> _collection;
            private List<Update> _updates;

            public List<Update> updates => _updates;
            public bool hasUpdates => _updates.Count > 0;

            public DictionaryUpdate(RealtimeDictionary<TValue> collection)
            {
                _collection = collection;
                _updates = new List<Update>();
            }

            public void AddValueToDictionary(uint key, TValue value)
            {
                var update = new Update(_collection, Update.Operation.Add, key, value);
                _updates.Add(update);
            }

            public void RemoveValueFromDictionary(uint key)
            {
                var update = new Update(_collection, Update.Operation.Remove, key, default(TValue));
                _updates.Add(update);
            }

            /// <summary>
            /// Edits the pending add in place so its position in the batch is kept, and hands back
            /// the model it held so the caller can detach it.
            /// </summary>
            public bool ReplaceAddOperationWithRemoveIfExists(uint key, ref TValue foundValue)
            {
                foreach (var update in updates)
                {
                    if (update.operation == Update.Operation.Add && update.key == key) {
                        foundValue = update.value;

                        update.operation = Update.Operation.Remove;
                        update.value = default(TValue);

                        return true;
                    }
                }

                return false;
            }

            public bool ReplaceRemoveOperationWithAddIfExists(uint key, TValue value)
            {
                foreach (var update in updates)
                {
                    if (update.operation == Update.Operation.Remove && update.key == key) {
                        update.operation = Update.Operation.Add;
                        update.value = value;

                        return true;
                    }
                }

                return false;
            }

            public bool UpdateAddsOrRemovesKey(uint key)
            {
                foreach (var u in _updates)
                {
                    if (u.key == key) {
                        if (u.operation == Update.Operation.Add)
                            return true;
                        else if (u.operation == Update.Operation.Remove)
                            return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Returns the first operation on the key within this batch. The ops stay unique per
            /// key only because Insert and Remove rewrite existing entries.
            /// </summary>
            public bool UpdateAddsOrRemovesKey(uint key, ref TValue value, ref bool updateWasSetToAddKey)
            {
                foreach (var u in _updates)
                {
                    if (u.key == key) {
                        value = u.value;

                        if (u.operation == Update.Operation.Add) {
                            updateWasSetToAddKey = true;
                            return true;
                        } else if (u.operation == Update.Operation.Remove) {
                            updateWasSetToAddKey = false;
                            return true;
                        }
                    }
                }

                return false;
            }

            public int WriteLength(StreamContext context)
            {
                if (context.deltaUpdatesOnly)
                    return 0;

                var sizeInBytes = 0;
                uint arrayIndex = 0;

                foreach (var update in _updates)
                {
                    // Each update is written under its position in the list as the property ID.
                    // Read relies on these indices to match echoed entries back to their local
                    // Update objects.
                    sizeInBytes += WriteStream.WriteModelLength(arrayIndex, update, context, false);
                    arrayIndex += 1;
                }

                return sizeInBytes;
            }

            public void Write(WriteStream stream, StreamContext context)
            {
                if (context.deltaUpdatesOnly)
                    return;

                uint arrayIndex = 0;

                foreach (var update in _updates)
                {
                    stream.WriteModel(arrayIndex, update, context, false);
                    arrayIndex += 1;
                }
            }

            public void Read(ReadStream stream, StreamContext context)
            {
                if (context.deltaUpdatesOnly)
                    return;

                var newUpdates = new List<Update>();

                while (stream.ReadNextPropertyID(out var arrayIndex))
                {
                    Update update = null;

                    // Indices inside the existing list refill those entries. Indices past the end
                    // are updates this client did not send, so they are marked as created by the
                    // server.
                    if (arrayIndex < _updates.Count) {
                        update = _updates[(int)arrayIndex];
                    } else {
                        update = new Update(_collection, true);
                        newUpdates.Add(update);
                    }

                    stream.ReadModel(update, context, false);
                }

                // New entries are appended only after the loop, so that indices read during the
                // loop still match the original list.
                _updates.AddRange(newUpdates);
            }
        }

        public delegate void ModelAdded(RealtimeDictionary<TValue> dictionary, uint key, TValue model, bool remote);
        public delegate void ModelReplaced(RealtimeDictionary<TValue> dictionary, uint key, TValue oldModel, TValue newModel, bool remote);
        public delegate void ModelRemoved(RealtimeDictionary<TValue> dictionary, uint key, TValue model, bool remote);

        public event ModelAdded modelAdded;
        public event ModelReplaced modelReplaced;
        public event ModelRemoved modelRemoved;

        private LocalChangeCache<DictionaryUpdate> _cache;

        void SafeDispatchModelAdded(uint key, TValue model, bool remote)
        {
            try {
                modelAdded?.Invoke(this, key, model, remote);
            } catch (Exception exception) {
                Debug.LogException(exception);
            }
        }

        void SafeDispatchModelReplaced(uint key, TValue oldModel, TValue newModel, bool remote)
        {
            try {
                modelReplaced?.Invoke(this, key, oldModel, newModel, remote);
            } catch (Exception exception) {
                Debug.LogException(exception);
            }
        }

        void SafeDispatchModelRemoved(uint key, TValue model, bool remote)
        {
            try {
                modelRemoved?.Invoke(this, key, model, remote);
            } catch (Exception exception) {
                Debug.LogException(exception);
            }
        }

        //--------------------------------------------------------------------------------------------

        /// <summary>
        /// Creates a new <see cref="RealtimeDictionary{T}"/>.
        /// </summary>
        public RealtimeDictionary() : base(null, null)
        {
            // A value type's default is never null, and the dictionary relies on null to mean "no
            // value" in the cache and in the setter, so only nullable TValue is accepted.
            if (default(TValue) != null) {
                throw new InvalidOperationException("Attempting to create a RealtimeDictionary with a non-nullable type.");
            }

            _storage = new Dictionary<uint, TValue>();
            // Each new local batch of changes is a DictionaryUpdate bound to this dictionary, so
            // models read from the network get this dictionary as their parent.
            _cache = new LocalChangeCache<DictionaryUpdate>(() => new DictionaryUpdate(this));
        }

        //--------------------------------------------------------------------------------------------

#region Dictionary API

        /// <summary>
        /// Gets or sets the value associated with the specified key.
        /// </summary>
        /// <param name="key">The key whose value to get or set.</param>
        /// <returns>The value associated with the specified key.</returns>
        public TValue this[uint key] {
            get {
                if (TryGetValueForKey(key, out var value)) {
                    return value;
                }

                throw new KeyNotFoundException();
            }
            set {
                Insert(key, value, false);
            }
        }

        bool TryGetValueForKey(uint key, out TValue value)
        {
            var foundValue = default(TValue);
            var keyExistsInCache = false;
            var valueExistsInCache = false;

            // Checks pending changes newest first, so the most recent add or remove for the key
            // wins over older batches and over confirmed storage.
            _cache.IterateThroughCacheNewestFirst((entry) => {
                var updateCreatedValue = false;

                if (entry.UpdateAddsOrRemovesKey(key, ref foundValue, ref updateCreatedValue))
                {
                    keyExistsInCache = true;
                    valueExistsInCache = updateCreatedValue;

                    return true;
                }

                return false;
            }, false);

            // A pending remove hides a key that still sits in storage, so this returns false
            // without falling through to storage.
            if (keyExistsInCache) {
                value = foundValue;
                return valueExistsInCache;
            }

            return _storage.TryGetValue(key, out value);
        }

        /// <summary>
        /// Adds the specified key and value to the dictionary.
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="value">The value of the element to add.</param>
        /// <exception cref="ArgumentException">An element with the same key already exists in the dictionary.</exception>
        public void Add(uint key, TValue value)
        {
            Insert(key, value, true);
        }

        void Insert(uint key, TValue value, bool add)
        {
            // Keys at or above the reserved ID would be read back as the update batch rather than
            // as a model.
            if (key >= (uint)Properties.DictionaryUpdate) {
                throw new System.ArgumentException("Dictionary keys cannot be greater than (" + ((uint)Properties.DictionaryUpdate).ToString() + ").");
            }

            // If value is null then remove exisiting value
            if (value == null) {
                if (add) {
                    throw new System.ArgumentException("Cannot add null value to dictionary.");
                }

                Remove(key);
                return;
            }

            // Case 1 - Key has been locally removed and not synced
            //
            // The pending remove operation is turned back into an add operation.
            if (_cache.localCache.ReplaceRemoveOperationWithAddIfExists(key, value))
            {
                // Set parent
                CollectionUtilities.SetParentOnIModel(value, this);

                // Dispatch notifications
                SafeDispatchModelAdded(key, value, false);

                return;
            }

            var keyExistsInDictionary = false;
            var valueExistsInDictionary = false;
            var foundValue = default(TValue);

            // The false argument makes this search include the local batch as well. Case 1
            // already handled a pending remove there, so a hit there can only be an earlier
            // pending add.
            _cache.IterateThroughCacheNewestFirst((entry) => {
                var updateCreatedValue = false;

                if (entry.UpdateAddsOrRemovesKey(key, ref foundValue, ref updateCreatedValue))
                {
                    keyExistsInDictionary = true;
                    valueExistsInDictionary = updateCreatedValue;

                    return true;
                }

                return false;
            }, false);

            // Storage is consulted only when no pending change mentions the key, because a pending
            // remove must hide the stored value.
            if (keyExistsInDictionary == false && _storage.TryGetValue(key, out foundValue))
            {
                keyExistsInDictionary = true;
                valueExistsInDictionary = true;
            }
            
            // Case 2 - Key exists in dictionary
            //
            // If the key already exists in the dictionary with a non-null value and the operation
            // is to overwrite the value then overwrite the value and remove the parent from the
            // existing value and set the parent of the new value.
            if (valueExistsInDictionary) {
                if (add) {
                    throw new System.ArgumentException("Attempting to add value under an existing key.");
                }

                // An overwrite of a pending local add takes its place in the batch, so the ops stay
                // unique per key; otherwise it is queued as another add.
                var pendingValue = default(TValue);
                if (_cache.localCache.ReplaceAddOperationWithRemoveIfExists(key, ref pendingValue))
                    _cache.localCache.ReplaceRemoveOperationWithAddIfExists(key, value);
                else
                    _cache.localCache.AddValueToDictionary(key, value);

                // Set parents
                CollectionUtilities.SetParentOnIModel(foundValue, null);
                CollectionUtilities.SetParentOnIModel(value, this);

                // Dispatch notifications
                SafeDispatchModelReplaced(key, foundValue, value, false);

                return;
            }

            // Case 3 - Key does not exist in dictionary
            //
            // Add an add operation for the key.
            _cache.localCache.AddValueToDictionary(key, value);

            // Set parent
            CollectionUtilities.SetParentOnIModel(value, this);

            // Dispatch notifications
            SafeDispatchModelAdded(key, value, false);
        }

        /// <summary>
        /// Removes the value with the specified key from the dictionary.
        /// </summary>
        /// <param name="key">The key of the element to remove.</param>
        /// <returns>
        /// true if the element is successfully removed; otherwise, 
        /// false.
        /// This method also returns false if key was not found in the dictionary.
        /// </returns>
        public bool Remove(uint key)
        {
            if (key >= (uint)Properties.DictionaryUpdate) {
                throw new System.ArgumentException("Dictionary keys cannot be greater than (" + ((uint)Properties.DictionaryUpdate).ToString() + ").");
            }

            // Case 1 - Key has been locally added but not synced
            //
            // The pending add operation is turned into a remove operation.
            var foundValue = default(TValue);

            // An unsent add is turned into a remove rather than dropped. The remove still has to
            // reach the server if the key also exists in confirmed storage or in an in-flight
            // batch.
            if (_cache.localCache.ReplaceAddOperationWithRemoveIfExists(key, ref foundValue))
            {
                // Set parent
                CollectionUtilities.SetParentOnIModel(foundValue, null);

                // Dispatch notifications
                SafeDispatchModelRemoved(key, foundValue, false);

                return true;
            }

            var keyExistsInDictionary = false;
            var valueExistsInDictionary = false;

            _cache.IterateThroughCacheNewestFirst((entry) => {
                var updateCreatedValue = false;

                if (entry.UpdateAddsOrRemovesKey(key, ref foundValue, ref updateCreatedValue))
                {
                    keyExistsInDictionary = true;
                    valueExistsInDictionary = updateCreatedValue;

                    return true;
                }

                return false;
            }, false);

            // A stored value counts only when no pending change mentions the key; a pending remove
            // means the key is already gone and this returns false.
            if (keyExistsInDictionary == false && _storage.TryGetValue(key, out foundValue))
            {
                keyExistsInDictionary = true;
                valueExistsInDictionary = true;
            }
            
            // Case 2 - Key exists in dictionary
            //
            // If the key exists in the dictionary and has a non-null value then add a remove operation.
            if (valueExistsInDictionary) {
                _cache.localCache.RemoveValueFromDictionary(key);

                // Set parent
                CollectionUtilities.SetParentOnIModel(foundValue, null);

                // Dispatch notifications
                SafeDispatchModelRemoved(key, foundValue, false);

                return true;
            }

            // Case 3 - Key does not exist in dictionary
            //
            // There is nothing to do.
            return false;
        }

        /// <summary>
        /// Gets the number of key/value pairs contained in the dictionary.
        /// </summary>
        public int Count {
            get {
                // Replays pending batches oldest first over a copy of the stored keys, so later
                // operations override earlier ones. For example, storage {1}, add 2, remove 1
                // gives a count of 1.
                var keys = new HashSet<uint>(_storage.Keys);

                _cache.IterateThroughCacheOldestFirst((entry) => {
                    foreach (var update in entry.updates)
                    {
                        if (update.operation == DictionaryUpdate.Update.Operation.Add) {
                            keys.Add(update.key);
                        } else if (update.operation == DictionaryUpdate.Update.Operation.Remove) {
                            keys.Remove(update.key);
                        }
                    }
                    
                    return false;
                }, false);

                return keys.Count;
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the <see cref="RealtimeDictionary{TValue}"/>.
        /// </summary>
        /// <returns>An enumerator for the <see cref="RealtimeDictionary{TValue}"/>.</returns>
        public IEnumerator<KeyValuePair<uint, TValue>> GetEnumerator()
        {
            // Takes a snapshot, so the caller may add or remove entries while iterating without
            // invalidating the enumerator.
            var activeRecords = new Dictionary<uint, TValue>(_storage);

            _cache.IterateThroughCacheOldestFirst((entry) => {
                foreach (var update in entry.updates)
                {
                    if (update.operation == DictionaryUpdate.Update.Operation.Add) {
                        activeRecords[update.key] = update.value;
                    } else if (update.operation == DictionaryUpdate.Update.Operation.Remove) {
                        activeRecords.Remove(update.key);
                    }
                }

                return false;
            }, false);
            
            foreach (var record in activeRecords) {
                yield return record;
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>An System.Collections.IEnumerator object that can be used to iterate through the collection.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Gets the value associated with the specified key.
        /// </summary>
        /// <param name="key">The key whose value to get.</param>
        /// <param name="value">
        /// When this method returns, the value associated with the specified key, if the key is 
        /// found; otherwise, the default value for the type of the value parameter. This parameter 
        /// is passed uninitialized.
        /// </param>
        /// <returns>true if the dictionary contains an element with the specified key; otherwise, false.</returns>
        public bool TryGetValue(uint key, out TValue value) {
            return TryGetValueForKey(key, out value);
        }

        /// <summary>
        /// Determines whether the dictionary contains an element with the specified key.
        /// </summary>
        /// <param name="key">The key to locate in the dictionary.</param>
        /// <returns>true if the dictionary contains an element with the key; otherwise, false.</returns>
        public bool ContainsKey(uint key) {
            var foundValue = default(TValue);
            var keyExistsInCache = false;
            var valueExistsInCache = false;

            _cache.IterateThroughCacheNewestFirst((entry) => {
                var updateCreatedValue = false;

                if (entry.UpdateAddsOrRemovesKey(key, ref foundValue, ref updateCreatedValue))
                {
                    keyExistsInCache = true;
                    valueExistsInCache = updateCreatedValue;

                    return true;
                }

                return false;
            }, false);

            if (keyExistsInCache) {
                return valueExistsInCache;
            }

            return _storage.ContainsKey(key);
        }

        /// <summary>
        /// Determines whether the dictionary contains a specific value.
        /// </summary>
        /// <param name="value">The value to locate in the dictionary. The value can be null for reference types.</param>
        /// <returns>true if the dictionary contains an element with the specified value; otherwise, false.</returns>
        public bool Contains(TValue value)
        {
            var activeRecords = new Dictionary<uint, TValue>(_storage);

            _cache.IterateThroughCacheOldestFirst((entry) => {
                foreach (var update in entry.updates)
                {
                    if (update.operation == DictionaryUpdate.Update.Operation.Add) {
                        activeRecords[update.key] = update.value;
                    } else if (update.operation == DictionaryUpdate.Update.Operation.Remove) {
                        activeRecords.Remove(update.key);
                    }
                }

                return false;
            }, false);

            return activeRecords.ContainsValue(value);
        }

#endregion // Dictionary API

        //--------------------------------------------------------------------------------------------
        // Stream API
        //--------------------------------------------------------------------------------------------

        protected override int WriteLength(StreamContext context)
        {
            var sizeInBytes = 0;

            //== Special case: Full model

            if (context.fullModel) {
                // A full model write folds every pending and in-flight change into storage and
                // clears the cache, so the snapshot sent holds confirmed and local state together.
                // Any later confirmations will then find no matching in-flight batch.
                _cache.IterateThroughCacheOldestFirst((entry) => {
                    foreach (var update in entry.updates)
                    {
                        if (update.operation == DictionaryUpdate.Update.Operation.Add) {
                            _storage[update.key] = update.value;
                        } else if (update.operation == DictionaryUpdate.Update.Operation.Remove) {
                            _storage.Remove(update.key);
                        }
                    }

                    return false;
                }, false);

                _cache.Clear();

                foreach (var item in _storage) {
                    sizeInBytes += WriteStream.WriteModelLength(item.Key, item.Value, context, false);
                }
            }

            //== Special case: Delta update(s)

            else {
                // The batch of adds and removes goes only on the reliable channel, because losing
                // it would leave clients with different key sets. Model contents are written on
                // every channel.
                if (context.reliableChannel) {
                    var update = _cache.localCache;
                    if (update.hasUpdates) {
                        // Counts the size of the local batch here. Write must then send that same
                        // batch, which moves into flight with this update ID.
                        sizeInBytes += WriteStream.WriteModelLength((uint)Properties.DictionaryUpdate, update, context, true);
                    }
                }

                foreach (var item in _storage) {
                    sizeInBytes += WriteStream.WriteModelLength(item.Key, item.Value, context, false);
                }
            }

            return sizeInBytes;
        }

        protected override void Write(WriteStream stream, StreamContext context)
        {
            //== Special case: Full model

            if (context.fullModel) {
                foreach (var item in _storage) {
                    stream.WriteModel(item.Key, item.Value, context, false);
                }
                return;
            }

            //== Special case: Delta update(s)

            if (context.reliableChannel) {
                if (_cache.localCache.hasUpdates) {
                    // Moving the batch into flight keyed by the update ID lets the server's echo
                    // with the same ID be matched back to it in Read.
                    var update = _cache.PushLocalCacheToInflight(context.updateID);
                    stream.WriteModel((uint)Properties.DictionaryUpdate, update, context, true);
                }
            }

            foreach (var item in _storage) {
                stream.WriteModel(item.Key, item.Value, context, false);
            }
        }

        protected override void Read(ReadStream stream, StreamContext context)
        {
            //== Special case: Full model

            if (context.fullModel) {
                // In a full model each property ID is a key. Existing models are reused and read
                // into, and only newly created ones raise modelAdded.
                while (stream.ReadNextPropertyID(out var key)) {

                    bool addModel = false;
                    TValue value = default(TValue);

                    if (_storage.TryGetValue(key, out value) == false) {
                        value = new TValue();
                        // The parent is set before ReadModel so that nested models can resolve
                        // their parent while they are being read.
                        CollectionUtilities.SetParentOnIModel(value, this);
                        _storage[key] = value;

                        addModel = true;
                    }

                    stream.ReadModel(value, context, false);

                    if (addModel) {
                        SafeDispatchModelAdded(key, value, true);
                    }
                }

                return;
            }

            //== Special case: Delta update(s)

            while (stream.ReadNextPropertyID(out var propertyID))
            {
                if (propertyID == (uint)Properties.DictionaryUpdate) {
                    if (context.reliableChannel) {
                        // The echo of our own batch reuses the in-flight Update objects, so
                        // ReadModel fills them in order and createdByServer stays false. A batch
                        // with no in-flight match is built from scratch, and all of its entries
                        // are marked as created by the server.
                        var update = _cache.RemoveUpdateFromInflight(context.updateID);
                        if (update == null) {
                            update = new DictionaryUpdate(this);
                        }

                        stream.ReadModel(update, context, true);

                        foreach (var entry in update.updates)
                        {
                            if (entry.operation == DictionaryUpdate.Update.Operation.Add) {
                                // If the update is not created by a server then apply the update
                                if (entry.createdByServer == false) {
                                    // Our own confirmed change had its notifications raised when
                                    // it was made locally, so it is only moved into storage here.
                                    _storage[entry.key] = entry.value;
                                }
                                // The update is created by the server but there is a newer update in the cache,
                                // so apply it without notifications.
                                else if (_cache.ValueExistsInCache((e) => { return e.UpdateAddsOrRemovesKey(entry.key); }, false)) {
                                    _storage[entry.key] = entry.value;
                                }
                                // Only dispatch notifications when the server is the source of the update
                                // and the local change cache does not have a newer model.
                                else {
                                    var existingValue = default(TValue);
                                    var addModel = _storage.TryGetValue(entry.key, out existingValue) == false;

                                    _storage[entry.key] = entry.value;

                                    if (addModel) {
                                        // Set parent
                                        CollectionUtilities.SetParentOnIModel(entry.value, this);

                                        // Dispatch notifications
                                        SafeDispatchModelAdded(entry.key, entry.value, true);
                                    } else {
                                        // Set parents
                                        CollectionUtilities.SetParentOnIModel(existingValue, null);
                                        CollectionUtilities.SetParentOnIModel(entry.value, this);

                                        // Dispatch notifications
                                        SafeDispatchModelReplaced(entry.key, existingValue, entry.value, true);
                                    }
                                }
                            }
                            else if (entry.operation == DictionaryUpdate.Update.Operation.Remove) {
                                // If the update is not created by a server then apply the update.
                                if (entry.createdByServer == false) {
                                    // A remove that finds no stored key is logged but does not
                                    // stop the remaining entries from being applied.
                                    if (_storage.Remove(entry.key) == false) {
                                        Debug.LogError("Dictionary received remove operation for key that doesn't exist in storage. (" + entry.key.ToString() + ")");
                                    }
                                }
                                // The update is created by the server but there is a newer update in the cache,
                                // so apply it without notifications.
                                else if (_cache.ValueExistsInCache((e) => { return e.UpdateAddsOrRemovesKey(entry.key); }, false)) {
                                    if (_storage.Remove(entry.key) == false) {
                                        Debug.LogError("Dictionary received remove operation for key that doesn't exist in storage. (" + entry.key.ToString() + ")");
                                    }
                                }
                                // Only dispatch notifications when the server is the source of the update.
                                else {
                                    var foundRecord = default(TValue);

                                    if (_storage.TryGetValue(entry.key, out foundRecord) == false) {
                                        Debug.LogError("Dictionary received remove operation for key that doesn't exist in storage. (" + entry.key.ToString() + ")");
                                    } else {
                                        _storage.Remove(entry.key);

                                        // Set parent
                                        CollectionUtilities.SetParentOnIModel(foundRecord, null);

                                        // Dispatch notifications
                                        SafeDispatchModelRemoved(entry.key, foundRecord, true);
                                    }
                                }
                            }
                        }
                    } else {
                        // A batch on the unreliable channel is ignored without reading its
                        // contents. This relies on ReadNextPropertyID skipping the unread
                        // property.
                        Debug.LogError("Received DictionaryUpdate on unreliable channel. This is an error! Ignoring.");
                    }
                } else if (_storage.ContainsKey(propertyID)) {
                    stream.ReadModel(_storage[propertyID], context, false);
                } else {
                    Debug.LogError("RealtimeDictionary received delta update for non-existent key (" + propertyID.ToString() + ")");
                    // Skips the payload so the stream stays aligned for the properties that
                    // follow.
                    stream.SkipProperty();
                }
            }
        }

        //--------------------------------------------------------------------------------------------
        // Interface methods
        //--------------------------------------------------------------------------------------------

        public uint GetCollectionTypeID()
        {
            return 1;
        }
    }
}
