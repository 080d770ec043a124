/*
 * Registers serializers for byte arrays and strings with SerializerResolver and defines both of
 * them. Each one passes Length, Write and Read straight to the matching string or bytes calls on
 * WriteStream and ReadStream. The structs hold no state, so the single instance the resolver keeps
 * per type serves every caller.
 */
using System.Runtime.CompilerServices;

namespace Normal.Realtime.Serialization
{
    public static class ArraySerializers
    {
        /// <summary>
        /// SerializerResolver's static constructor calls this method. The resolver rejects
        /// duplicates, so a second call throws for byte[].
        /// </summary>
        public static void Register()
        {
            SerializerResolver.Register<byte[], ByteArraySerializer>();
            SerializerResolver.Register<string, StringSerializer>();
        }

        public readonly struct StringSerializer : ISerializer<string>
        {
            public int Length(string value)
            {
                return WriteStream.LengthStructString(value);
            }

            public void Write(ref WriteStream stream, string value)
            {
                stream.WriteStructString(value);
            }

            public void Read(ref ReadStream stream, ref string value)
            {
                value = stream.ReadStructString();
            }
        }

        public readonly struct ByteArraySerializer : ISerializer<byte[]>
        {
            public int Length(byte[] value)
            {
                return WriteStream.LengthStructBytes(value);
            }

            public void Write(ref WriteStream stream, byte[] value)
            {
                stream.WriteStructBytes(value);
            }

            /// <summary>
            /// Read assigns a new array to the caller's reference and does not fill the array that
            /// was passed in.
            /// </summary>
            public void Read(ref ReadStream stream, ref byte[] bytes)
            {
                bytes = stream.ReadStructBytes();
            }
        }
    }
}
