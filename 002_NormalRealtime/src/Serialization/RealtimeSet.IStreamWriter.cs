using System.Collections.Generic;

namespace Normal.Realtime.Serialization
{
    // IStreamWriter
    public partial class RealtimeSet<TValue>
    {
        /// <summary>
        /// This must agree exactly with Write, or the stream reports a length mismatch. For a full
        /// model it also folds the cache into storage, which Write relies on.
        /// </summary>
        protected override int WriteLength(StreamContext context)
        {
            int length = 0;

            if (context.fullModel)
            {
                // Clear cache and have all values in our set say that they were created by the
                // server so that when we serialize them locally we serialize them as if the server
                // created them (to reduce the weight of the message).
                _cache.IterateThroughCacheOldestFirst((entry) =>
                {
                    // Locally added values get the lowest free keys. For example, with storage
                    // keys {0,1,3} two pending adds take 2 and 4.
                    uint nextKey = 0;
                    foreach (var update in entry.updates)
                    {
                        if (update.operation == SetUpdate.Update.Operation.Add)
                        {
                            if (!update.shouldRemoveUpdateOnceConfirmed) {
                                while (_storage.ContainsKey(nextKey))
                                {
                                    ++nextKey;
                                }
                                _storage[nextKey] = update.value;
                                ++nextKey;
                            }
                        }
                        else if (update.operation == SetUpdate.Update.Operation.Remove)
                        {
                            _storage.Remove(update.key);
                        }
                    }

                    return false;
                }, false);
                // Everything pending now lives in storage, so the cache is cleared. Pending
                // operations are never sent as deltas after a full write.
                _cache.Clear();

                foreach (KeyValuePair<uint, TValue> pair in _storage) 
                {
                    length += WriteStream.WriteModelLength(pair.Key, pair.Value, context);
                }
            }
            else
            {
                // Serialize reliable updates
                if (context.reliableChannel)
                {
                    var collectionDelta = _cache.localCache;
                    if (collectionDelta.hasUpdates)
                    {
                        // Set operations go only on the reliable channel and are marked reliable,
                        // because a lost add or remove would desync the set.
                        length += WriteStream.WriteModelLength((uint)Properties.SetUpdate, collectionDelta, context, forceWriteFullModel: true);
                    }
                }

                // Serialize all existing values and check if they are dirty

                // This can be optimized by writing a value as dirty and then only marking it as
                // clean when the server confirms that it's been updated in some way.
                foreach (KeyValuePair<uint, TValue> kv in _storage) {
                    length += WriteStream.WriteModelLength(kv.Key, kv.Value, context);
                }
            }

            return length;
        }

        /// <summary>
        /// A full-model write assumes WriteLength has just run, since storage only holds the
        /// pending local values after WriteLength merged them.
        /// </summary>
        protected override void Write(WriteStream stream, StreamContext context)
        {
            // NOTE: If you change this logic change the length logic!

            if (context.fullModel)
            {
                foreach (var pair in _storage)
                {
                    stream.WriteModel(pair.Key, pair.Value, context);
                }
            }
            else
            {
                // Serialize reliable updates
                if (context.reliableChannel)
                {
                    var collectionDelta = _cache.localCache;
                    if (collectionDelta.hasUpdates)
                    {
                        // By checking the length at the time of writing, we ensure that we pushed all of our cache
                        // entries properly from the local cache to an in-flight cache entry. This is necessary
                        // as short circuit logic would otherwise accidentally duplicate a local cache entry.
                        collectionDelta = _cache.PushLocalCacheToInflight(context.updateID);
                        stream.WriteModel((uint)Properties.SetUpdate, collectionDelta, context, forceWriteFullModel: true);
                    }
                }

                // Serialize all existing values and check if they are dirty
                // This can be optimized by writing a value as dirty and then only marking it as clean when the server confirms that it's been updated in some way
                foreach (KeyValuePair<uint, TValue> kv in _storage) {
                    stream.WriteModel(kv.Key, kv.Value, context);
                }
            }
        }
    }
}
