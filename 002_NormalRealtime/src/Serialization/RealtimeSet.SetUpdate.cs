/*
 * Holds a batch of pending add and remove operations for a RealtimeSet and serializes them as a
 * nested model, using each entry's list position (0, 1, 2 and so on) as its property ID. The batch
 * is filled locally through AddValueToSet and RemoveValueFromSet. The set's Add and Remove then
 * query and rewrite it through the undo and lookup methods. On read, positions that already exist
 * are read in place, and higher positions become new Update objects marked createdByServer. Each
 * Update writes its operation, then the value for an add or the key for a remove. Every
 * serialization path here does nothing when the context asks for delta updates only.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Normal.Realtime.Serialization
{
    public partial class RealtimeSet<TValue>
    {
        /// <summary>
        /// Encapsulates a set of updates for an RealtimeSet
        /// </summary>
        private class SetUpdate : IModel, IStreamWriter, IStreamReader
        {
            #region Member Variables

            /// <summary>
            /// This is the owning set. It is handed to every Update so that values created during a
            /// read get it as their parent.
            /// </summary>
            private readonly RealtimeSet<TValue> _collection;
            /// <summary>
            /// Entries are kept in insertion order, and that order supplies the wire indices, so a
            /// reply read back by index lines up with what was written.
            /// </summary>
            private List<Update> _updates;

            #endregion

            #region Public API

            public SetUpdate(RealtimeSet<TValue> collection)
            {
                _collection = collection;
                _updates = new List<Update>();
            }

            public List<Update> updates => _updates;
            public bool hasUpdates => _updates.Count > 0;

            /// <summary>
            /// Calculates the count modifier that this set of updates
            /// would have on the set.
            /// 
            /// If it has a modifier to count, it returns the difference.
            /// If it does not modify count, it returns 0.
            /// </summary>
            public int CalculateCountModifier()
            {
                // Nets adds against removes. For example, two adds and one remove give +1. Only
                // operation is consulted, so other flags on an update do not change its
                // contribution.
                int delta = 0;
                for (int i = 0; i < _updates.Count; ++i)
                {
                    Update update = _updates[i];
                    if (update.operation == Update.Operation.Add)
                    {
                        ++delta;
                    }
                    else if (update.operation == Update.Operation.Remove)
                    {
                        --delta;
                    }
                }
                return delta;
            }

            public void AddValueToSet(TValue value)
            {
                // Adds carry key 0, and Update.Write never writes a key for an add; only the value
                // goes on the wire.
                Update update = new Update(_collection,
                                           operation:Update.Operation.Add,
                                           key:0,
                                           value:value);
                _updates.Add(update);
            }

            public void RemoveValueFromSet(uint key, TValue value)
            {
                // A remove records both key and value. The key is what gets written, and the value
                // lets the lookups by value find this entry.
                Update update = new Update(_collection,
                                           operation: Update.Operation.Remove,
                                           key: key,
                                           value: value);
                _updates.Add(update);
            }

            public bool UndoAddValueUpdateIfExists(TValue value)
            {
                // Uses the default equality comparer and undoes only the first matching add. If
                // nothing matches, it changes nothing and returns false.
                int addValueUpdateIndex = -1;
                for (int i = 0; i < _updates.Count; ++i)
                {
                    var update = _updates[i];
                    if (update.operation == Update.Operation.Add &&
                        EqualityComparer<TValue>.Default.Equals(update.value, value))
                    {
                        // We can remove this value as local code now says that the data is freed.
                        addValueUpdateIndex = i;
                        break;
                    }
                }
                if (addValueUpdateIndex >= 0)
                {
                    _updates.RemoveAt(addValueUpdateIndex);
                    return true;
                }
                return false;
            }

            public bool UndoRemoveValueUpdateIfExists(TValue value)
            {
                // Mirrors the add undo above: only the first remove whose value is equal is
                // dropped.
                int removeValueIndex = -1;
                for (int i = 0; i < _updates.Count; ++i)
                {
                    var update = _updates[i];
                    if (update.operation == Update.Operation.Remove &&
                        EqualityComparer<TValue>.Default.Equals(update.value, value))
                    {
                        // We can remove this value as local code now says that the data is freed.
                        removeValueIndex = i;
                        break;
                    }
                }
                if (removeValueIndex >= 0)
                {
                    _updates.RemoveAt(removeValueIndex);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Reports on the first update whose value matches, whatever its operation. The ref
            /// argument is written only when a match is found, so callers must initialise it first.
            /// </summary>
            public bool UpdateAddsOrRemovesValueFromSet(TValue value, ref bool updateWasSetToAddValue)
            {
                foreach (var update in _updates)
                {
                    if (EqualityComparer<TValue>.Default.Equals(update.value, value))
                    {
                        if (update.operation == Update.Operation.Add)
                        {
                            updateWasSetToAddValue = true;
                            return true;
                        }
                        else if (update.operation == Update.Operation.Remove)
                        {
                            updateWasSetToAddValue = false;
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Stops at the first matching value. An unflagged add gets the flag and reports true
            /// through the ref. An add that is already flagged, or a remove, reports false, and the
            /// set's Remove returns that as its result. The add stays in the list so it is still
            /// sent. The flag makes the reader skip its value and queue a removal once the server
            /// confirms it.
            /// </summary>
            public bool SetUpdateToRemoveValueOnConfirmationFromServer(TValue value, ref bool updateWasSetToAddValue)
            {
                foreach (var update in _updates)
                {
                    if (EqualityComparer<TValue>.Default.Equals(update.value, value))
                    {
                        if (update.operation == Update.Operation.Add)
                        {
                            // Mark as well to remove once the server confirms that the value
                            // actually exists in the set.
                            if (!update.shouldRemoveUpdateOnceConfirmed)
                            {
                                // Update is a reference type, so setting the flag through the
                                // foreach variable changes the stored entry.
                                update.shouldRemoveUpdateOnceConfirmed = true;
                                updateWasSetToAddValue = true;
                            }
                            else
                            {
                                updateWasSetToAddValue = false;
                            }
                            return true;
                        }
                        else if (update.operation == Update.Operation.Remove)
                        {
                            updateWasSetToAddValue = false;
                            return true;
                        }
                        
                    }
                }

                return false;
            }

            #endregion

            #region IStreamWriter

            /// <summary>
            /// Must mirror Write exactly, with the same early return and the same index numbering,
            /// or the computed length will not match the bytes written.
            /// </summary>
            public int WriteLength(StreamContext context)
            {
                if (context.deltaUpdatesOnly)
                {
                    return 0;
                }

                int length = 0;

                // Indices start at 0 and advance for every update, so the i-th update is property
                // i. Read relies on this to match reply entries to existing ones.
                uint index = 0;
                foreach (var collectionUpdate in _updates)
                {
                    // We can afford not writing any data here (i.e. no default values) as the
                    // read on the server will always handle unwritten variables.
                    length += WriteStream.WriteModelLength(index, collectionUpdate, context);
                    index++;
                }

                return length;
            }

            public void Write(WriteStream stream, StreamContext context)
            {
                if (context.deltaUpdatesOnly)
                {
                    return;
                }

                uint index = 0;
                foreach (var collectionUpdate in _updates)
                {
                    // We can afford not writing any data here (i.e. no default values) as the
                    // read on the server will always handle unwritten variables.
                    stream.WriteModel(index, collectionUpdate, context);
                    index++;
                }
            }

            #endregion

            #region IStreamReader

            public void Read(ReadStream stream, StreamContext context)
            {
                if (context.deltaUpdatesOnly)
                {
                    return;
                }

                // New entries are collected separately and appended after the loop, so the i <
                // _updates.Count test keeps comparing against the original count. For example,
                // with 2 existing updates, IDs 0 and 1 are read into those updates, while IDs 2
                // and 3 each create a new one, even if they arrive out of order.
                List<Update> newUpdates = new List<Update>();

                uint i;
                while (stream.ReadNextPropertyID(out i))
                {
                    Update update = null;
                    if (i < _updates.Count)
                    {
                        update = _updates[(int)i];
                    }
                    else
                    {
                        // Marking an update createdByServer makes the set's reader set the parent
                        // and raise the added or removed event as remote for it.
                        update = new Update(_collection, createdByServer: true);
                        newUpdates.Add(update);
                    }

                    stream.ReadModel(update, context);
                }
                
                // Add all new updates to the update list now
                _updates.AddRange(newUpdates);
            }

            #endregion
            
            /// <summary>
            /// Represents a single add or remove. Its fields are public and are changed in place by
            /// SetUpdate and by the set.
            /// </summary>
            public class Update : IModel, IStreamWriter, IStreamReader
            {
                #region Enums

                /// <summary>
                /// Operations are written as varints, so Add is 0 and Remove is 1 on the wire, and
                /// reordering the members changes the encoding.
                /// </summary>
                public enum Operation : uint {
                    Add,
                    Remove,
                }

                /// <summary>
                /// These are the property IDs inside an Update's nested model. Write never emits
                /// Key for an add or Value for a remove, but Read accepts any of the three.
                /// </summary>
                private enum Properties
                {
                    Operation,
                    Key,
                    Value,
                }
                #endregion

                #region Member Variables

                private readonly RealtimeSet<TValue> _collection;
                
                /// <summary>
                /// Only the read constructor sets this to true; the local constructor leaves it
                /// false.
                /// </summary>
                public bool createdByServer;
                
                public Operation operation;
                public uint key;
                public TValue value;
                /// <summary>
                /// The set's Remove sets this flag when it cancels an add that was already in
                /// flight. The set's reader then queues the value's removal once the add comes
                /// back.
                /// </summary>
                public bool shouldRemoveUpdateOnceConfirmed;

                #endregion

                #region Public API

                /// <summary>
                /// Used for entries that arrive from the server. Operation, key and value keep
                /// their defaults until Read fills them in.
                /// </summary>
                public Update(RealtimeSet<TValue> collection, bool createdByServer)
                {
                    _collection = collection;

                    this.createdByServer = createdByServer;
                }

                public Update(RealtimeSet<TValue> collection, Operation operation, uint key, TValue value)
                {
                    _collection = collection;

                    createdByServer = false;

                    this.operation = operation;
                    this.key = key;
                    this.value = value;
                }

                #endregion

                #region IStreamWriter

                // NOTE: The fields in this type are serialized directly by their index (so
                //       this type is treated like an object with defined indices).

                public int WriteLength(StreamContext context)
                {
                    if (context.deltaUpdatesOnly)
                    {
                        return 0;
                    }

                    int length = 0;

                    length += WriteStream.WriteVarint32Length((uint)Properties.Operation,
                                                              (uint)operation);

                    // Any operation other than Add or Remove writes only the operation field.
                    if (operation == Operation.Add)
                    {
                        length += WriteStream.WriteModelLength((uint)Properties.Value,
                                                                value,
                                                                context);
                    }
                    else if (operation == Operation.Remove)
                    {
                        length += WriteStream.WriteVarint32Length((uint)Properties.Key, key);
                    }
                    return length;
                }

                public void Write(WriteStream stream, StreamContext context)
                {
                    if (context.deltaUpdatesOnly)
                    {
                        return;
                    }

                    stream.WriteVarint32((uint)Properties.Operation, (uint)operation);

                    if (operation == Operation.Add)
                    {
                        stream.WriteModel((uint)Properties.Value, value, context);
                    }
                    else if (operation == Operation.Remove)
                    {
                        stream.WriteVarint32((uint)Properties.Key, key);
                    }
                }

                #endregion

                #region IStreamReader

                public void Read(ReadStream stream, StreamContext context)
                {
                    if (context.deltaUpdatesOnly)
                    {
                        return;
                    }

                    uint i;
                    while (stream.ReadNextPropertyID(out i))
                    {
                        switch (i)
                        {
                            case (uint)Properties.Operation:
                                // The cast keeps any number as it is. A value other than 0 or 1
                                // matches neither branch in the length and write code.
                                operation = (Operation)stream.ReadVarint32();
                                break;
                            case (uint)Properties.Key:
                                key = stream.ReadVarint32();
                                break;
                            case (uint)Properties.Value:
                                // The value is created only when absent. A reply for a locally
                                // made add therefore reads into the model object the client
                                // already holds, and its parent is set only for freshly made
                                // values.
                                if (value == null) {
                                    value = new TValue();
                                    CollectionUtilities.SetParentOnIModel(value, _collection);
                                }
                                // A flagged add skips its value data, so a value removed locally
                                // after it was sent is not read into.
                                if (!shouldRemoveUpdateOnceConfirmed) {
                                    stream.ReadModel(value, context);
                                }
                                else
                                {
                                    stream.SkipProperty();
                                }
                                break;
                            // Unknown property IDs are skipped rather than rejected.
                            default:
                                stream.SkipProperty();
                                break;
                        }
                    }
                }

                #endregion
            }
        }
    }
}
