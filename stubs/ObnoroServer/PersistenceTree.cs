// Stand-in for the room server's datastore: a room's persistent state as a schema-less property tree, merged from
// the frames clients send. It follows the Datastore frame layout (Normal.Realtime.Datastore, written with the
// library's WriteStream / read with ReadStream):
//   delta frame      [varint updateID, reliable channel only][varint encoded room time][varint body length][body]
//   full-state frame [varint body length][body]   (sent to a joining client first; an empty room is a single 0 byte)
//   body             properties, each [varint key = propertyID << 3 | wireType][payload]:
//                    Null=0 none, Varint=1 varint, Float=2 4 bytes, Double=3 8 bytes, LengthDelimited=4 varint length
//                    + bytes, Model=5 varint length + nested body, Collection=6 varint type ID + varint length + body.
//   varint           7 bits a byte, low bits first, high bit set on every byte but the last (WriteBuffer.WriteVarint32).
// Merge: when the old and the new value of a property ID are both Model, their bodies merge property by property;
// any other value replaces the old one; new property IDs are appended.
// Meta-model: property 0 of a model (owner ID + 1 at property 2, 0 for none; lifetime flags at property 3). A reliable
// frame that changes the owner of a model whose stored meta-model has PreventOwnershipTakeover and another client as
// owner gets the stored owner back in place of the requested one.
using System;
using System.Collections.Generic;
using System.IO;

namespace ObnoroServer
{
    sealed class PersistenceTree
    {
        const uint PreventOwnershipTakeover = 1 << 1;

        sealed class Property
        {
            public uint key;
            public byte[] payload;        // the encoded value after the key, unless it is a Model
            public List<Property> model;  // the nested properties of a Model value
        }

        readonly List<Property> _root = new List<Property>();

        /// <summary>Merges the body of a delta frame of client sender into the tree and returns the frame to pass on. Throws
        /// InvalidDataException for a malformed frame.</summary>
        public byte[] MergeFrame(byte[] frame, bool reliable, int sender)
        {
            int position = 0;
            if (reliable) ReadVarint(frame, ref position);
            ReadVarint(frame, ref position);
            int header = position, length = (int)ReadVarint(frame, ref position);
            var update = Parse(frame, ref position, position + length);
            Merge(_root, update, sender);
            return Frame(frame[..header], Write(update));
        }

        /// <summary>Drops each model whose meta-model passes drop(ownerID, lifetimeFlags), and returns a reliable delta
        /// frame that names each dropped model with a Null value at its place, or null when none is dropped.</summary>
        public byte[] DropModels(Func<int, uint, bool> drop)
        {
            var dropped = Drop(_root, drop);
            return dropped.Count == 0 ? null : Frame(new byte[] { 0, 0 }, Write(dropped)); // update ID 0, room time 0
        }

        /// <summary>The full-state frame of the tree.</summary>
        public byte[] FullState() => Frame(new byte[0], Write(_root));

        static byte[] Frame(byte[] header, byte[] body)
        {
            var frame = new MemoryStream();
            frame.Write(header);
            WriteVarint(frame, (uint)body.Length);
            frame.Write(body);
            return frame.ToArray();
        }

        static void Merge(List<Property> tree, List<Property> update, int sender)
        {
            foreach (var property in update)
            {
                int index = tree.FindIndex(p => p.key >> 3 == property.key >> 3);
                if (index < 0) tree.Add(property);
                else if (tree[index].model != null && property.model != null)
                {
                    var stored = tree[index].model;
                    uint owner = Varint(stored, 2);
                    if (property.key >> 3 == 0 && (Varint(stored, 3) & PreventOwnershipTakeover) != 0 && owner != 0 && owner != sender + 1)
                        foreach (var change in property.model.FindAll(p => p.key >> 3 == 2)) change.payload = stored.Find(p => p.key >> 3 == 2).payload;
                    Merge(stored, property.model, sender);
                }
                else tree[index] = property;
            }
        }

        static List<Property> Drop(List<Property> tree, Func<int, uint, bool> drop)
        {
            var dropped = new List<Property>();
            foreach (var property in tree.ToArray())
            {
                if (property.model == null) continue;
                var meta = property.model.Find(p => p.key >> 3 == 0)?.model;
                if (meta != null && drop((int)Varint(meta, 2) - 1, Varint(meta, 3)))
                {
                    tree.Remove(property);
                    dropped.Add(new Property { key = property.key >> 3 << 3, payload = new byte[0] });
                }
                else if (Drop(property.model, drop) is var inner && inner.Count > 0) dropped.Add(new Property { key = property.key, model = inner });
            }
            return dropped;
        }

        /// <summary>The Varint value of property ID id of a model, 0 when it has none.</summary>
        static uint Varint(List<Property> model, uint id)
        {
            var property = model.Find(p => p.key == (id << 3 | 1));
            int position = 0;
            return property == null ? 0 : ReadVarint(property.payload, ref position);
        }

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
                        ReadVarint(data, ref position);
                        Skip(data, ref position);
                        break;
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
