/*
 * Registers serializers for five Unity value types with SerializerResolver and defines those
 * serializers. Each one writes a prefix holding the payload size in bytes, then each component as
 * a float in a fixed order. Read takes the prefix back and fills the components in that same
 * order, between StartLengthDelimitedStruct and FinishLengthDelimitedStruct. Length must equal
 * what Write emits, so adding or reordering a component means changing LENGTH, Write and Read
 * together.
 */
using UnityEngine;

namespace Normal.Realtime.Serialization {

    public static class UnityEngineSerializers {

        /// <summary>
        /// Each call binds one Unity type to the serializer struct below that handles it.
        /// </summary>
        public static void Register() {
            SerializerResolver.Register<UnityEngine.Vector2, Vector2Serializer>();
            SerializerResolver.Register<UnityEngine.Vector3, Vector3Serializer>();
            SerializerResolver.Register<UnityEngine.Vector4, Vector4Serializer>();
            SerializerResolver.Register<UnityEngine.Quaternion, QuaternionSerializer>();
            SerializerResolver.Register<UnityEngine.Color, ColorSerializer>();
        }
    }
    
    public readonly struct Vector2Serializer : ISerializer<UnityEngine.Vector2> {

        /// <summary>
        /// Payload size in bytes: two 4-byte floats, so 8.
        /// </summary>
        private const int LENGTH = sizeof(float) * 2;

        /// <summary>
        /// The size of the prefix that encodes LENGTH plus the payload itself; for example, the
        /// prefix size for 8, plus 8.
        /// </summary>
        public int Length(UnityEngine.Vector2 value) {
            return WriteStream.LengthStructUInt(LENGTH) + LENGTH;
        }

        /// <summary>
        /// The prefix goes first, matching the order Read expects: size, then x, then y.
        /// </summary>
        public void Write(ref WriteStream stream, UnityEngine.Vector2 value) {
            stream.WriteStructUInt(LENGTH);
            stream.WriteStructFloat(value.x);
            stream.WriteStructFloat(value.y);
        }

        /// <summary>
        /// The component order must mirror Write: prefix, then x, then y.
        /// </summary>
        public void Read(ref ReadStream stream, ref UnityEngine.Vector2 value) {
            stream.StartLengthDelimitedStruct();

            // Ignore it
            stream.ReadStructUInt();
            value.x = stream.ReadStructFloat();
            value.y = stream.ReadStructFloat();

            stream.FinishLengthDelimitedStruct();
        }
    }

    public readonly struct Vector3Serializer : ISerializer<UnityEngine.Vector3> {

        /// <summary>
        /// Three floats, 12 bytes.
        /// </summary>
        private const int LENGTH = sizeof(float) * 3;

        /// <summary>
        /// The prefix size for the value 12, plus the 12 payload bytes.
        /// </summary>
        public int Length(UnityEngine.Vector3 value) {
            return WriteStream.LengthStructUInt(LENGTH) + LENGTH;
        }

        /// <summary>
        /// Prefix, then x, y and z; Read consumes them in this order.
        /// </summary>
        public void Write(ref WriteStream stream, UnityEngine.Vector3 value) {
            stream.WriteStructInt(LENGTH);
            stream.WriteStructFloat(value.x);
            stream.WriteStructFloat(value.y);
            stream.WriteStructFloat(value.z);
        }

        public void Read(ref ReadStream stream, ref UnityEngine.Vector3 value) {
            stream.StartLengthDelimitedStruct();

            // Ignore it
            stream.ReadStructUInt();
            value.x = stream.ReadStructFloat();
            value.y = stream.ReadStructFloat();
            value.z = stream.ReadStructFloat();

            stream.FinishLengthDelimitedStruct();
        }
    }

    public readonly struct Vector4Serializer : ISerializer<UnityEngine.Vector4> {

        /// <summary>
        /// Four floats, 16 bytes; the quaternion and color serializers use the same size.
        /// </summary>
        private const int LENGTH = sizeof(float) * 4;

        public int Length(UnityEngine.Vector4 value) {
            return WriteStream.LengthStructUInt(LENGTH) + LENGTH;
        }

        /// <summary>
        /// Writes the prefix, then x, y, z and w; the byte count is LENGTH plus the prefix, as
        /// Length reports.
        /// </summary>
        public void Write(ref WriteStream stream, UnityEngine.Vector4 value) {
            stream.WriteStructUInt(LENGTH);
            stream.WriteStructFloat(value.x);
            stream.WriteStructFloat(value.y);
            stream.WriteStructFloat(value.z);
            stream.WriteStructFloat(value.w);
        }

        public void Read(ref ReadStream stream, ref UnityEngine.Vector4 value) {
            stream.StartLengthDelimitedStruct();

            // Ignore it
            stream.ReadStructUInt();
            value.x = stream.ReadStructFloat();
            value.y = stream.ReadStructFloat();
            value.z = stream.ReadStructFloat();
            value.w = stream.ReadStructFloat();

            stream.FinishLengthDelimitedStruct();
        }
    }

    public readonly struct QuaternionSerializer : ISerializer<UnityEngine.Quaternion> {

        /// <summary>
        /// Four floats, 16 bytes.
        /// </summary>
        private const int LENGTH = sizeof(float) * 4;

        public int Length(UnityEngine.Quaternion value) {
            return WriteStream.LengthStructUInt(LENGTH) + LENGTH;
        }

        /// <summary>
        /// The components go out raw as x, y, z, w, with no normalization or compression.
        /// </summary>
        public void Write(ref WriteStream stream, UnityEngine.Quaternion value) {
            stream.WriteStructUInt(LENGTH);
            stream.WriteStructFloat(value.x);
            stream.WriteStructFloat(value.y);
            stream.WriteStructFloat(value.z);
            stream.WriteStructFloat(value.w);
        }

        /// <summary>
        /// Fills the passed quaternion in place, in the same x, y, z, w order.
        /// </summary>
        public void Read(ref ReadStream stream, ref UnityEngine.Quaternion value) {
            stream.StartLengthDelimitedStruct();

            // Ignore it
            stream.ReadStructUInt();
            value.x = stream.ReadStructFloat();
            value.y = stream.ReadStructFloat();
            value.z = stream.ReadStructFloat();
            value.w = stream.ReadStructFloat();

            stream.FinishLengthDelimitedStruct();
        }
    }

    public readonly struct ColorSerializer : ISerializer<UnityEngine.Color> {

        /// <summary>
        /// Four floats, 16 bytes, for r, g, b and a.
        /// </summary>
        private const int LENGTH = sizeof(float) * 4;

        public int Length(UnityEngine.Color value) {
            return WriteStream.LengthStructUInt(LENGTH) + LENGTH;
        }

        /// <summary>
        /// The channels are written as full floats in r, g, b, a order.
        /// </summary>
        public void Write(ref WriteStream stream, UnityEngine.Color value) {
            stream.WriteStructUInt(LENGTH);
            stream.WriteStructFloat(value.r);
            stream.WriteStructFloat(value.g);
            stream.WriteStructFloat(value.b);
            stream.WriteStructFloat(value.a);
        }

        /// <summary>
        /// Reads the channels back in the order Write used: r, g, b, a.
        /// </summary>
        public void Read(ref ReadStream stream, ref UnityEngine.Color value) {
            stream.StartLengthDelimitedStruct();

            // Ignore it
            stream.ReadStructUInt();
            value.r = stream.ReadStructFloat();
            value.g = stream.ReadStructFloat();
            value.b = stream.ReadStructFloat();
            value.a = stream.ReadStructFloat();

            stream.FinishLengthDelimitedStruct();
        }
    }
}
