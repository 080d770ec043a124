using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Normal.Realtime.Serialization
{
    /// <summary>
    /// A structure for interpreting doubles as bytes and bytes as doubles.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct ByteDouble
    {
        [FieldOffset(0)]
        private double value;

        [FieldOffset(0)]
        private ulong bytes;
        
        /// <summary>
        /// Reinterprets the bytes as a double.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Reinterpret(ulong value)
        {
            var bf = default(ByteDouble);
            bf.bytes = value;

            return bf.value;
        }

        /// <summary>
        /// Reinterprets the double as an array of bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ulong Reinterpret(double value)
        {
            var bf = default(ByteDouble);
            bf.value = value;

            return bf.bytes;
        }
    }
}
