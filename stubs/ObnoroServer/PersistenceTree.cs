// Stand-in for the room server's datastore: a room's persistent state as a schema-less property tree, merged from
// the frames clients send. It follows the Datastore frame layout (Normal.Realtime.Datastore, written with the
// library's WriteStream / read with ReadStream):
//   delta frame      [varint updateID, reliable channel only][varint encoded room time][varint body length][body]
//   full-state frame [varint body length][body]   (sent to a joining client first; an empty room is a single 0 byte)
//   body             properties, each [varint key = propertyID << 3 | wireType][payload]:
//                    Null=0 none, Varint=1 varint, Float=2 4 bytes, Double=3 8 bytes, LengthDelimited=4 varint length
//                    + bytes, Model=5 varint length + nested body, Collection=6 varint type ID + varint length + body.
//   varint           7 bits a byte, low bits first, high bit set on every byte but the last (WriteBuffer.WriteVarint32).
// Merge: when the old and the new value of a property ID are both Model (or Collection, below), their bodies merge
// property by property; any other value replaces the old one; new property IDs are appended.
// Collections (type ID from GetCollectionTypeID) are kept in the full-model form their Read takes, values under their
// keys or indices; per-value changes merge as nested models do, and the collection's update is answered in place:
//   RealtimeSet 3          SetUpdate under 268435455, {i: {0 operation Add=0/Remove=1, 1 key, 2 value}}: an Add gets
//                          the lowest key the room's set does not use, written into it; a Remove drops its key.
//   RealtimeArray 2        ArrayUpdate under 268435455, {i: value}: each value is appended at the next index.
//   RealtimeDictionary 1   DictionaryUpdate under 268435455, {i: {0 operation Add=0/Remove=1, 1 key, 2 value}}: an
//                          Add stores its value under its key, a Remove drops it.
//   StringKeyDictionary 5  values under key IDs (from 1); meta-model (property 0) extension 4 holds {1 dictionary
//                          version, 2 {key ID: key}, 3 {key ID: 6-bit key version}}. Its requests (extension property
//                          4, {i: {0 operation Insert=1/Remove=2/Clear=3, 1 dictionary version, 2 new key or 3 key ID
//                          + 4 key version, 5 value}}) are each replaced by a response {0 operation, 1 dictionary
//                          version, 3 key ID, 4 key version, 2 the key of a new key ID, 5 the inserted value}: Reject=0
//                          when made against a key version (a new key that has a key ID by now included) or a
//                          dictionary version that is no longer the room's; else the dictionary version moves on by
//                          one, and Insert / Remove move the key version on by one, Clear drops values and key IDs.
// Meta-model: property 0 of a model (owner ID + 1 at property 2, 0 for none; lifetime flags at property 3). A reliable
// frame that changes the owner of a model whose stored meta-model has PreventOwnershipTakeover and another client as
// owner gets the stored owner back in place of the requested one.
// MergeFrame answers with the sender's echo (its own update ID) and the frame for the others (update ID 0, as
// collections take 0 for "not this client's update"); an unreliable frame goes to the others as it came.
using System;
using System.Collections.Generic;
using System.IO;

namespace ObnoroServer
{
    sealed class PersistenceTree
    {
        const uint CollectionUpdate = 268435455; // the update property of RealtimeSet, RealtimeArray, RealtimeDictionary
        const uint PreventOwnershipTakeover = 1 << 1;

        sealed class Property
        {
            public uint key;
            public byte[] payload;        // the encoded value after the key, unless it is a Model or Collection
            public List<Property> model;  // the nested properties of a Model or Collection value
            public uint type;             // the type ID of a Collection
        }

        readonly List<Property> _root = new List<Property>();

        /// <summary>Merges the body of a delta frame of client sender into the tree; returns the frame for the sender (null for an unreliable
        /// frame) and the frame for the others. Throws InvalidDataException for a malformed frame.</summary>
        public (byte[] echo, byte[] others) MergeFrame(byte[] frame, bool reliable, int sender)
        {
            int position = 0;
            uint updateID = reliable ? ReadVarint(frame, ref position) : 0, time = ReadVarint(frame, ref position);
            int length = (int)ReadVarint(frame, ref position);
            var update = Parse(frame, ref position, position + length);
            Merge(_root, update, sender);
            return reliable ? (Frame(update, updateID, time), Frame(update, 0, time)) : (null, frame);
        }

        /// <summary>Drops each model whose meta-model passes drop(ownerID, lifetimeFlags), and returns a reliable delta
        /// frame that names each dropped model with a Null value at its place, or null when none is dropped.</summary>
        public byte[] DropModels(Func<int, uint, bool> drop)
        {
            var dropped = Drop(_root, drop);
            return dropped.Count == 0 ? null : Frame(dropped, 0, 0); // update ID 0, room time 0
        }

        /// <summary>The full-state frame of the tree.</summary>
        public byte[] FullState() => Frame(_root);

        /// <summary>The header varints, then the body's length and the body.</summary>
        static byte[] Frame(List<Property> properties, params uint[] header)
        {
            var body = Write(properties);
            var frame = new MemoryStream();
            foreach (var value in header) WriteVarint(frame, value);
            WriteVarint(frame, (uint)body.Length);
            frame.Write(body);
            return frame.ToArray();
        }

        static void Merge(List<Property> tree, List<Property> update, int sender)
        {
            foreach (var property in update)
            {
                int index = tree.FindIndex(p => p.key >> 3 == property.key >> 3);
                // A new Model or Collection is merged into an empty one, so the collections in it are answered.
                var stored = property.model == null ? property : index >= 0 && tree[index].model != null ? tree[index]
                    : new Property { key = property.key, type = property.type, model = property.type != 5 ? new List<Property>()
                        : new List<Property> { Model(0, Model(4, Varint(1, 0), Model(2), Model(3))) } };
                if (index < 0) tree.Add(stored);
                else tree[index] = stored;
                if ((property.key & 7) == 6) MergeCollection(stored, property.model, sender);
                else if (property.model != null)
                {
                    KeepOwner(Find(stored.model, 0)?.model, Find(property.model, 0)?.model, sender);
                    Merge(stored.model, property.model, sender);
                }
            }
        }

        /// <summary>Puts the stored owner back into a meta-model change that takes a model whose stored meta-model has
        /// PreventOwnershipTakeover and another client as owner.</summary>
        static void KeepOwner(List<Property> stored, List<Property> change, int sender)
        {
            uint owner = Value(stored, 2);
            if (change == null || (Value(stored, 3) & PreventOwnershipTakeover) == 0 || owner == 0 || owner == sender + 1) return;
            foreach (var ownerChange in change.FindAll(p => p.key >> 3 == 2)) ownerChange.payload = Find(stored, 2).payload;
        }

        static List<Property> Drop(List<Property> tree, Func<int, uint, bool> drop)
        {
            var dropped = new List<Property>();
            foreach (var property in tree.ToArray())
            {
                if ((property.key & 7) != 5) continue;
                var meta = Find(property.model, 0)?.model;
                if (meta != null && drop((int)Value(meta, 2) - 1, Value(meta, 3)))
                {
                    tree.Remove(property);
                    dropped.Add(new Property { key = property.key >> 3 << 3, payload = new byte[0] });
                }
                else if (Drop(property.model, drop) is var inner && inner.Count > 0) dropped.Add(new Property { key = property.key, model = inner });
            }
            return dropped;
        }

        /// <summary>Merges a collection's delta into its full-model form and answers its update in place.</summary>
        static void MergeCollection(Property collection, List<Property> update, int sender)
        {
            var values = collection.model;
            if (collection.type == 5)
            {
                // The requests are kept out of the stored meta-model and put back, answered.
                var extension = Find(Find(update, 0)?.model, 4)?.model;
                var requests = Find(extension, 4);
                extension?.Remove(requests);
                Merge(values, update, sender);
                if (requests == null) return;
                Answer(values, requests.model);
                extension.Add(requests);
                return;
            }
            var changes = Find(update, CollectionUpdate);
            Merge(values, update.FindAll(p => p != changes), sender);
            foreach (var change in changes?.model ?? new List<Property>())
            {
                if (collection.type == 2)
                {
                    values.Add(new Property { key = (uint)values.Count << 3 | 5, model = change.model });
                    continue;
                }
                uint key = Value(change.model, 1);
                bool add = Value(change.model, 0) == 0;
                if (add && collection.type == 3)
                {
                    while (Find(values, key) != null) key++;
                    change.model.Add(Varint(1, key));
                }
                values.RemoveAll(p => p.key >> 3 == key);
                if (add) values.Add(new Property { key = key << 3 | 5, model = Find(change.model, 2).model });
            }
        }

        /// <summary>Replaces each StringKeyDictionary request with its response, applying it to the stored values.</summary>
        static void Answer(List<Property> values, List<Property> requests)
        {
            var extension = Find(Find(values, 0).model, 4).model;
            List<Property> keyIDs = Find(extension, 2).model, versions = Find(extension, 3).model;
            foreach (var request in requests)
            {
                uint operation = Value(request.model, 0), version = Value(extension, 1);
                var key = Find(request.model, 2);
                uint keyID = key == null ? Value(request.model, 3) : keyIDs.Find(p => p.payload.AsSpan().SequenceEqual(key.payload))?.key >> 3 ?? 0;
                uint keyVersion = Value(versions, keyID);
                var response = new List<Property>();
                if (operation == 3 ? Value(request.model, 1) != version : Value(request.model, 4) != keyVersion)
                {
                    operation = 0;
                }
                else if (operation == 3)
                {
                    values.RemoveAll(p => p.key >> 3 != 0);
                    keyIDs.Clear();
                    versions.Clear();
                }
                else
                {
                    if (keyID == 0)
                    {
                        keyIDs.Add(new Property { key = (keyID = (uint)keyIDs.Count + 1) << 3 | 4, payload = key.payload });
                        response.Add(key);
                    }
                    Set(versions, keyID, keyVersion = keyVersion + 1 & 63);
                    values.RemoveAll(p => p.key >> 3 == keyID);
                    if (operation == 1)
                    {
                        var value = Find(request.model, 5);
                        values.Add(new Property { key = keyID << 3 | value.key & 7, type = value.type, model = value.model });
                        response.Add(value);
                    }
                }
                if (operation != 0) Set(extension, 1, version = version + 1 & 255);
                response.AddRange(new[] { Varint(0, operation), Varint(1, version), Varint(3, keyID), Varint(4, keyVersion) });
                request.model = response;
            }
        }

        static Property Find(List<Property> model, uint id) => model?.Find(p => p.key >> 3 == id);

        /// <summary>The value of a Varint property, 0 when it is missing.</summary>
        static uint Value(List<Property> model, uint id)
        {
            int position = 0;
            var property = Find(model, id);
            return property == null ? 0 : ReadVarint(property.payload, ref position);
        }

        static void Set(List<Property> model, uint id, uint value)
        {
            model.RemoveAll(p => p.key >> 3 == id);
            model.Add(Varint(id, value));
        }

        static Property Varint(uint id, uint value)
        {
            var payload = new MemoryStream();
            WriteVarint(payload, value);
            return new Property { key = id << 3 | 1, payload = payload.ToArray() };
        }

        static Property Model(uint id, params Property[] properties) => new Property { key = id << 3 | 5, model = new List<Property>(properties) };

        static List<Property> Parse(byte[] data, ref int position, int end)
        {
            if (end > data.Length || end < position) throw new InvalidDataException("Model length runs past the end of the frame.");
            var properties = new List<Property>();
            while (position < end)
            {
                var property = new Property { key = ReadVarint(data, ref position) };
                int start = position;
                switch (property.key & 7)
                {
                    case 0: break;
                    case 1: ReadVarint(data, ref position); break;
                    case 2: position += 4; break;
                    case 3: position += 8; break;
                    case 4: Skip(data, ref position); break;
                    case 5:
                        int length = (int)ReadVarint(data, ref position);
                        property.model = Parse(data, ref position, position + length);
                        break;
                    case 6:
                        property.type = ReadVarint(data, ref position);
                        goto case 5;
                    default: throw new InvalidDataException("Unknown wire type " + (property.key & 7) + ".");
                }
                if (position > end) throw new InvalidDataException("Property runs past the end of its model.");
                if (property.model == null) property.payload = data[start..position];
                properties.Add(property);
            }
            return properties;
        }

        static byte[] Write(List<Property> properties)
        {
            var stream = new MemoryStream();
            foreach (var property in properties)
            {
                WriteVarint(stream, property.key);
                if (property.model == null)
                {
                    stream.Write(property.payload);
                    continue;
                }
                if ((property.key & 7) == 6) WriteVarint(stream, property.type);
                var body = Write(property.model);
                WriteVarint(stream, (uint)body.Length);
                stream.Write(body);
            }
            return stream.ToArray();
        }

        /// <summary>Like ReadBuffer.ReadVarint32: up to 10 bytes, the low 32 bits kept.</summary>
        static uint ReadVarint(byte[] data, ref int position)
        {
            ulong value = 0;
            for (int shift = 0; shift < 70; shift += 7)
            {
                if (position >= data.Length) throw new InvalidDataException("Varint runs past the end of the frame.");
                byte b = data[position++];
                if (shift < 64) value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return (uint)value;
            }
            throw new InvalidDataException("Varint longer than 10 bytes.");
        }

        /// <summary>Skips a varint length and that many bytes.</summary>
        static void Skip(byte[] data, ref int position)
        {
            int length = (int)ReadVarint(data, ref position);
            if (length < 0 || length > data.Length - position) throw new InvalidDataException("Length runs past the end of the frame.");
            position += length;
        }

        static void WriteVarint(Stream stream, uint value)
        {
            for (; value > 0x7F; value >>= 7) stream.WriteByte((byte)(value & 0x7F | 0x80));
            stream.WriteByte((byte)value);
        }
    }
}
