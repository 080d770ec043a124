/*
 * Wraps the serializer resolved for T so that each value is written behind a property header
 * holding the property ID and a wire type. The wire type is chosen once, in the constructor, from
 * T. Integer types and bool map to varint, float and double to their own types, and collections
 * and models to theirs. Any other type takes its wire type from a RealtimeWireTypeAttribute on the
 * serializer's class, or falls back to length-delimited. Length and Write both cover the header
 * plus the payload. Read handles only the payload and then calls FinishProperty.
 */
using System;
using Normal.Realtime.Serialization;
using Serialization = Normal.Realtime.Serialization.Serialization;

namespace Normal.Realtime {
    public readonly struct PropertySerializer<T> : ISerializer<T> {
        public readonly ISerializer<T> serializer;
        public readonly PropertyHeader header;
        
        /// <summary>
        /// The header, including its wire type, is built once here, and the readonly fields keep it
        /// fixed for the life of the instance.
        /// </summary>
        public PropertySerializer(uint propertyID) {
            serializer = SerializerResolver.Resolve<T>();
            header = new PropertyHeader(propertyID, FindWireType(serializer));
        }
        
        /// <summary>
        /// This must match the byte count that Write produces: the header's length plus the inner
        /// serializer's length for the same value.
        /// </summary>
        public int Length(T value) {
            return WriteStream.LengthPropertyHeader(header) + serializer.Length(value);
        }
        
        public void Write(ref WriteStream stream, T value) {
            stream.WritePropertyHeader(header);
            serializer.Write(ref stream, value);
        }
        
        /// <summary>
        /// No header is read here, so the caller must already have consumed it; FinishProperty is
        /// called only after the inner serializer has read the value.
        /// </summary>
        public void Read(ref ReadStream stream, ref T value) {
            serializer.Read(ref stream, ref value);
            stream.FinishProperty();
        }

        private static Normal.Realtime.Serialization.Serialization.WireType FindWireType(ISerializer serializer) {
            Type type = typeof(T);
            
            // Built-in types have built-in wire types
            if (type == typeof(bool)) { return Normal.Realtime.Serialization.Serialization.WireType.Varint; }
            if (type == typeof(byte)) { return Normal.Realtime.Serialization.Serialization.WireType.Varint; }
            if (type == typeof(sbyte)) { return Normal.Realtime.Serialization.Serialization.WireType.Varint; }
            if (type == typeof(ushort)) { return Normal.Realtime.Serialization.Serialization.WireType.Varint; }
            if (type == typeof(short)) { return Normal.Realtime.Serialization.Serialization.WireType.Varint; }
            if (type == typeof(uint)) { return Normal.Realtime.Serialization.Serialization.WireType.Varint; }
            if (type == typeof(int)) { return Normal.Realtime.Serialization.Serialization.WireType.Varint; }
            if (type == typeof(ulong)) { return Normal.Realtime.Serialization.Serialization.WireType.Varint; }
            if (type == typeof(long)) { return Normal.Realtime.Serialization.Serialization.WireType.Varint; }
            if (type == typeof(float)) { return Normal.Realtime.Serialization.Serialization.WireType.Float; }
            if (type == typeof(double)) { return Normal.Realtime.Serialization.Serialization.WireType.Double; }
            
            // Models and Collections don't need custom serializers, so we can always find the wire type
            if (typeof(ICollection).IsAssignableFrom(type)) { return Normal.Realtime.Serialization.Serialization.WireType.Collection; }
            if (typeof(IModel).IsAssignableFrom(type)) { return Normal.Realtime.Serialization.Serialization.WireType.Model; }
            
            // Custom serializer, possibly with custom wire types
            return GetCustomWireType(serializer);
        }

        private static Normal.Realtime.Serialization.Serialization.WireType GetCustomWireType(ISerializer serializer) {
            // Return the value from the custom attribute, if present, otherwise default to Normal.Realtime.Serialization.Serialization.WireType.LengthDelimited
            var attributes = serializer.GetType().GetCustomAttributes(typeof(RealtimeWireTypeAttribute), false);
            // Only the first matching attribute is used, and because the inherit flag is false,
            // attributes declared on base classes of the serializer are not seen.
            return attributes.Length > 0 ? ((RealtimeWireTypeAttribute) attributes[0]).type : Normal.Realtime.Serialization.Serialization.WireType.LengthDelimited;
        }
    }
}
