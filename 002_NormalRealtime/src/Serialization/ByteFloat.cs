using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Normal.Realtime.Serialization
{
    /// <summary>
    /// A structure for interpreting floats as bytes and bytes as floats.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct ByteFloat
    {
        [FieldOffset(0)]
        private float value;

        [FieldOffset(0)]
        private uint bytes;
        
        /// <summary>
        /// Reinterprets the bytes as a float.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Reinterpret(uint value)
        {
            var bf = default(ByteFloat);
            bf.bytes = value;

            return bf.value;
        }

        /// <summary>
        /// Reinterprets the float as an array of bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Reinterpret(float value)
        {
            var bf = default(ByteFloat);
            bf.value = value;

            return bf.bytes;
        }
    }
}
