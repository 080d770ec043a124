using UnityEngine;

namespace Normal.Realtime.Serialization
{
    // IStreamReader
    public partial class RealtimeSet<TValue>
    {
        /// <summary>
        /// Full models add missing keys and update existing ones. Keys absent from the message are
        /// never removed here.
        /// </summary>
        protected override void Read(ReadStream stream, StreamContext context)
        {
            if (context.fullModel)
            {
                uint i;
                while (stream.ReadNextPropertyID(out i)) {
                    bool addedSuccesfully = false;
            
                    TValue value;
                    if (!_storage.TryGetValue(i, out value)) {
                        // A new value gets its parent set before ReadModel, so it is already
                        // attached while its fields are read.
                        value = new TValue();
                        CollectionUtilities.SetParentOnIModel(value, this);
                        _storage[i] = value;

                        addedSuccesfully = true;
                    }

                    stream.ReadModel(value, context);

                    if (addedSuccesfully) {
                        SafeDispatchModelAdded(value, true);
                    }
                }
            }
            else
            {
                uint i;
                while (stream.ReadNextPropertyID(out i)) {
                    // Try to read a collection update
                    if (i == (uint)Properties.SetUpdate) {
                        if (context.reliableChannel)
                        {
                            // Find in-flight SetUpdate and use it if it exists
                            var update = _cache.RemoveUpdateFromInflight(context.updateID);
                            if (update == null)
                            {
                                // Create a new model to receive the delta update (not yet applied)
                                update = new SetUpdate(this);
                            }

                            // Read the collection changes from the buffer
                            stream.ReadModel(update, context, didForceWriteFullModel: true);
                            foreach (var collectionUpdate in update.updates)
                            {
                                if (collectionUpdate.operation == SetUpdate.Update.Operation.Add) {
                                    // A confirmed add is written under the server-assigned key.
                                    // For the sender's own update, this is the first time the
                                    // value reaches storage.
                                    _storage[collectionUpdate.key] = collectionUpdate.value;
                                    
                                    var realtimeModel = collectionUpdate.value as RealtimeModel;
                                    if (realtimeModel != null) {
                                        // Adding a value changes this set's serialized length, so
                                        // the cached lengths are invalidated.
                                        if (realtimeModel.isReliableLengthDirty) {
                                            InvalidateReliableLength();
                                        }
                                        if (realtimeModel.isUnreliableLengthDirty) {
                                            InvalidateUnreliableLength();
                                        }
                                    } else {
                                        InvalidateCachedLength();
                                    }
                                    
                                    // Dispatch added event
                                    if (collectionUpdate.createdByServer) {
                                        CollectionUtilities.SetParentOnIModel(collectionUpdate.value, this);
        
                                        // Notify about added value
                                        SafeDispatchModelAdded(collectionUpdate.value, true);
                                    }

                                    // If this wasn't created by the server, the client changes weren't sent, and we need to undo them
                                    if (collectionUpdate.shouldRemoveUpdateOnceConfirmed) {
                                        _cache.localCache.RemoveValueFromSet(collectionUpdate.key, collectionUpdate.value);
                                    }
                                }
                                else if (collectionUpdate.operation == SetUpdate.Update.Operation.Remove) {
                                    // The removed value is taken from storage, so remote updates
                                    // don't need to carry it.
                                    if (!_storage.TryGetValue(collectionUpdate.key, out collectionUpdate.value)) {
                                        Debug.LogError("Server attempted to delete value from set for key that doesn't exist in storage. This is a bug!");
                                        continue;
                                    }

                                    _storage.Remove(collectionUpdate.key);
                                    
                                    // Dispatch removed event
                                    // NOTE: We don't need to remove the value from any outstanding updates as this remove operation
                                    //       can only happen after the outstanding updates have already been processed
                                    if (collectionUpdate.createdByServer) {
                                        CollectionUtilities.SetParentOnIModel(collectionUpdate.value, null);
        
                                        // Notify about removed value
                                        SafeDispatchModelRemoved(collectionUpdate.value, true);
                                    }
                                }
                            }
                        }
                        else {
                            // The update is skipped unread, and the loop moves on to the next
                            // property ID.
                            Debug.LogError("Received CollectionUpdate on unreliable channel. This is an error! Ignoring.");
                            stream.SkipProperty();
                        }
                    }
                    // Try to read an object update
                    else if (_storage.ContainsKey(i)) {
                        stream.ReadModel(_storage[i], context);
                    }
                    // This shouldn't happen because the index coming over the wire should always either:
                    //   A) Exist in our list and get the delta update we process above
                    //   B) Be a new index that doesn't exist in our list and get the empty one we're processing here
                    // However, if it happens, this is struggling to find the object for a delta update
                    //   (it doesn't exist) but the server is still sending us a delta update as only it knows.
                    // Just throw out this delta update since we don't have anything for it
                    else {
                        Debug.LogError("RealtimeSet received delta update for non-existent key (" + i.ToString() + ")");
                        // The payload is skipped so the next property ID can still be read.
                        stream.SkipProperty();
                    }
                }
            }
        }
    }
}
