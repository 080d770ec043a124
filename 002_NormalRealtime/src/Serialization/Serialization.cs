using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Normal.Realtime.Serialization
{
    /// <summary>
    /// Describes the types of data that can be serialized.
    /// </summary>
    public static class Serialization
    {
        /// <summary>
        /// Wire types encompass the full set of possible values that can be held in a single,
        /// independantly encoded property. You may refer to a property's wire type when
        /// determining how to read that data. In general, properties can hold primtivites
        /// (Bytes, Varints, Floats, Doubles), or complex types (Strings, Lists, Dictionaries,
        /// or user defined Models).
        /// </summary>
        public enum WireType : byte
        {
            /// <summary>
            /// Values must stay at 7 or below, because only 3 bits are set aside for the wire type
            /// in a key.
            /// </summary>
            Null = 0,

            Varint = 1,

            Float = 2,
            Double = 3,

            LengthDelimited = 4,

            Model = 5,
            Collection = 6,

			Reference = 7,
            /// <summary>
            /// Bounds (8) needs 4 bits, while the key holds only 3. Packing it would overflow into
            /// the property ID bits.
            /// </summary>
            Bounds = 8
        }

        /// <summary>
        /// The number of bits used to encode the wire type. 
        /// </summary>
        public const int WireTypeBitLength = 3;

        /// <summary>
        /// All of the bits allocated to the wire type value. Use to clip bits when checking
        /// the status of the various bits in the propertyID / wireType mashup called the "key".
        /// </summary>
        public const uint WireTypeBitMask = 7;

        /// <summary>
        /// The maximum number that is representable as a Property ID. Properties are encoded
        /// with 3 bits of Wire Type, leaving 29 bits for the property ID.
        /// </summary>
        public const uint PropertyIDMaxValue = 536870911; // 29 bits
    }
}
