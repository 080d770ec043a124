/*
 * Registers one stateless serializer for each of bool, byte, sbyte, ushort, short, uint, int,
 * float and double, so SerializerResolver.Resolve<T> can find them by type. Each serializer
 * forwards its three operations to the same-named struct methods. Length asks WriteStream for the
 * encoded size of a value, Write encodes the value onto the stream, and Read assigns the decoded
 * value into the caller's ref. For any given value, Length and Write must stay consistent.
 */
using System.Runtime.CompilerServices;

namespace Normal.Realtime.Serialization
{
    /// <summary>
    /// Serializers for Primitive Structure Types
    /// </summary>
    public static class PrimitiveSerializers
    {
        /// <summary>
        /// This class registers only these nine types. Long, ulong and char get no serializer here,
        /// so resolving them fails unless another registration supplies one.
        /// </summary>
        public static void Register()
        {
            // The order of these calls does not affect lookup. However, each call throws
            // ArgumentException if its type already has a serializer, so this method can run only
            // once per resolver.
            SerializerResolver.Register<bool, BoolSerializer>();
            SerializerResolver.Register<byte, ByteSerializer>();
            SerializerResolver.Register<sbyte, SByteSerializer>();
            SerializerResolver.Register<ushort, UShortSerializer>();
            SerializerResolver.Register<short, ShortSerializer>();
            SerializerResolver.Register<uint, UIntSerializer>();
            SerializerResolver.Register<int, IntSerializer>();
            SerializerResolver.Register<float, FloatSerializer>();
            SerializerResolver.Register<double, DoubleSerializer>();
        }
    }

    /// <summary>
    /// These are classes, unlike the array serializers. The resolver builds one instance through
    /// new() and shares that instance for every value of the type.
    /// </summary>
    public class BoolSerializer : ISerializer<bool>
    {
        public int Length(bool value) => WriteStream.LengthStructBool(value);
        public void Write(ref WriteStream stream, bool value) => stream.WriteStructBool(value);
        /// <summary>
        /// Read overwrites the ref value completely and never looks at the incoming value.
        /// </summary>
        public void Read(ref ReadStream stream, ref bool value) => value = stream.ReadStructBool();
    }

    public class ByteSerializer : ISerializer<byte>
    {
        public int Length(byte value) => WriteStream.LengthStructByte(value);
        public void Write(ref WriteStream stream, byte value) => stream.WriteStructByte(value);
        public void Read(ref ReadStream stream, ref byte value) => value = stream.ReadStructByte();
    }
    
    public class SByteSerializer : ISerializer<sbyte>
    {
        public int Length(sbyte value) => WriteStream.LengthStructSByte(value);
        public void Write(ref WriteStream stream, sbyte value) => stream.WriteStructSByte(value);
        public void Read(ref ReadStream stream, ref sbyte value) => value = stream.ReadStructSByte();
    }
    
    public class UShortSerializer : ISerializer<ushort>
    {
        public int Length(ushort value) => WriteStream.LengthStructUShort(value);
        public void Write(ref WriteStream stream, ushort value) => stream.WriteStructUShort(value);
        public void Read(ref ReadStream stream, ref ushort value) => value = stream.ReadStructUShort();
    }

    public class ShortSerializer : ISerializer<short>
    {
        public int Length(short value) => WriteStream.LengthStructShort(value);
        public void Write(ref WriteStream stream, short value) => stream.WriteStructShort(value);
        public void Read(ref ReadStream stream, ref short value) => value = stream.ReadStructShort();
    }

    public class UIntSerializer : ISerializer<uint>
    {
        public int Length(uint value) => WriteStream.LengthStructUInt(value);
        public void Write(ref WriteStream stream, uint value) => stream.WriteStructUInt(value);
        public void Read(ref ReadStream stream, ref uint value) => value = stream.ReadStructUInt();
    }

    public class IntSerializer : ISerializer<int>
    {
        public int Length(int value) => WriteStream.LengthStructInt(value);
        public void Write(ref WriteStream stream, int value) => stream.WriteStructInt(value);
        public void Read(ref ReadStream stream, ref int value) => value = stream.ReadStructInt();
    }

    public class FloatSerializer : ISerializer<float>
    {
        public int Length(float value) => WriteStream.LengthStructFloat(value);
        public void Write(ref WriteStream stream, float value) => stream.WriteStructFloat(value);
        public void Read(ref ReadStream stream, ref float value) => value = stream.ReadStructFloat();
    }

    public class DoubleSerializer : ISerializer<double>
    {
        public int Length(double value) => WriteStream.LengthStructDouble(value);
        public void Write(ref WriteStream stream, double value) => stream.WriteStructDouble(value);
        public void Read(ref ReadStream stream, ref double value) => value = stream.ReadStructDouble();
    }
}
