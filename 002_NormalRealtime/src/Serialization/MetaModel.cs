/*
 * Serializes a model's metadata — owner ID, lifetime flags, model type and an optional extension
 * model — as a stream of numbered properties. The static constructor registers custom serializers
 * for OwnerID and LifetimeFlags, so the ReliableProperty fields can use them. WriteLength and
 * Write check the same conditions in the same order, so the computed length matches the bytes
 * written; the model type is included only when context.fullModel is set. Read dispatches on
 * property ID and skips IDs it does not handle. Subclasses supply the model type and extension
 * through the two virtual properties.
 */
using System;
using UnityEngine;

namespace Normal.Realtime.Serialization
{
    public class MetaModel : IStreamReader, IStreamWriter
    {
        /// <summary>
        /// No propertyIDs should ever be zero
        /// </summary>
        public const uint ReservedPropertyID = 0;

        /// <summary>
        /// A static constructor runs before the first instance is created, so these registrations
        /// exist before any instance's ReliableProperty fields are initialized.
        /// </summary>
        static MetaModel()
        {
            // Owner needs a special serializer because we need to be able to ignore negative values
            SerializerResolver.Register<OwnerID, OwnerIDSerializer>();
            SerializerResolver.Register<LifetimeFlags, LifetimeFlagsSerializer>();
        }
        
        /// <summary>
        /// The value goes through OwnerID's implicit conversions to and from int.
        /// </summary>
        public int ownerID
        {
            get => _ownerIDProperty.value;
            set => _ownerIDProperty.value = value;
        }

        public LifetimeFlags lifetimeFlags
        {
            get => _lifetimeFlagsProperty.value;
            set => _lifetimeFlagsProperty.value = value;
        }

        /// <summary>
        /// The base class reports model type 0 and no extension; MetaModel&lt;T&gt; overrides both.
        /// </summary>
        protected virtual uint modelType => 0;
        protected virtual IMetaModelExtension modelExtension => null;

        /// <summary>
        /// The owner starts at -1 (converted implicitly to OwnerID), and the flags start at
        /// Default.
        /// </summary>
        private ReliableProperty<OwnerID> _ownerIDProperty = new ReliableProperty<OwnerID>((uint) PropertyID.OwnerID, -1);
        private ReliableProperty<LifetimeFlags> _lifetimeFlagsProperty = new ReliableProperty<LifetimeFlags>((uint) PropertyID.LifetimeFlags, LifetimeFlags.Default);
        
        /// <summary>
        /// The values are single bits, so they combine. For example, 1 | 2 = 3 sets both
        /// DestroyWhenOwnerOrLastClientLeaves and PreventOwnershipTakeover.
        /// </summary>
        [Flags]
        public enum LifetimeFlags : uint
        {
            Default                             = 0,
            DestroyWhenOwnerOrLastClientLeaves  = 1 << 0,
            PreventOwnershipTakeover            = 1 << 1,
            DestroyWhenLastClientLeaves         = 1 << 2,
            DestroyWhenOwnerLeaves              = 1 << 3,
        }
        
        /// <summary>
        /// These numbers are the property IDs on the wire and start at 1 because 0 is
        /// ReservedPropertyID. Read dispatches on them, so changing one changes which property the
        /// data is read into.
        /// </summary>
        private enum PropertyID : uint
        {
            ModelType    = 1,
            OwnerID      = 2,
            LifetimeFlags = 3,
            ModelExtension        = 4,
        }
        
        public MetaModel()
        {
        }

        /// <summary>
        /// Assigns through the public properties, so both values land in their ReliableProperty
        /// fields.
        /// </summary>
        public MetaModel(int ownerID, LifetimeFlags lifetimeFlags)
        {
            this.ownerID = ownerID;
            this.lifetimeFlags = lifetimeFlags;
        }
        
        /// <summary>
        /// Must stay in step with Write. If context.fullModel is false, both skip ModelType; if
        /// there is no extension, both skip it.
        /// </summary>
        int IStreamWriter.WriteLength(StreamContext context)
        {
            var length = 0;

            if (context.fullModel)
                length += WriteStream.WriteVarint32Length((uint) PropertyID.ModelType, modelType);

            length += _ownerIDProperty.WriteLength(context);
            length += _lifetimeFlagsProperty.WriteLength(context);

            if (modelExtension != null)
                length += WriteStream.WriteModelLength((uint) PropertyID.ModelExtension, modelExtension, context);

            return length;
        }

        void IStreamWriter.Write(WriteStream stream, StreamContext context)
        {
            if (context.fullModel)
                stream.WriteVarint32((uint) PropertyID.ModelType, modelType);

            _ownerIDProperty.Write(stream, context);
            _lifetimeFlagsProperty.Write(stream, context);

            if (modelExtension != null)
                stream.WriteModel((uint) PropertyID.ModelExtension, modelExtension, context);
        }

        /// <summary>
        /// Reads properties until the stream reports no more, handling each ID in the switch below.
        /// </summary>
        void IStreamReader.Read(ReadStream stream, StreamContext context)
        {
            while (stream.ReadNextPropertyID(out var propertyID))
            {
                switch ((PropertyID) propertyID)
                {
                    case PropertyID.ModelType:
                    {
                        var receivedModelType = stream.ReadUInt();
                        // A mismatch is only logged; the value is discarded and reading continues.
                        if (modelType != receivedModelType)
                        {
                            Debug.LogError($"MetaModel: Server proposed a model type that doesn't match the one this class is using. This is a bug! ({receivedModelType}, {modelType})");
                        }
                        break;
                    }
                    case PropertyID.OwnerID:
                        _ownerIDProperty.Read(stream, context);
                        break;

                    case PropertyID.LifetimeFlags:
                        _lifetimeFlagsProperty.Read(stream, context);
                        break;

                    case PropertyID.ModelExtension:
                        // Without an extension the payload is still skipped, so the stream stays
                        // positioned at the next property.
                        if (modelExtension != null)
                            stream.ReadModel(modelExtension, context);
                        else
                        {
                            Debug.LogError("MetaModel: Attempting to read meta model extension, but no extension model provided. This is a bug!");
                            stream.SkipProperty();
                        }
                        break;

                    // Unknown IDs are skipped, so extra properties do not stop the rest from being
                    // read.
                    default:
                        stream.SkipProperty();
                        break;
                }
            }
        }

        /// <summary>
        /// An ownerID of -1 means no owner.
        /// </summary>
        private struct OwnerID : IEquatable<OwnerID>
        {
            public int value;

            public static implicit operator OwnerID(int value)
            {
                return new OwnerID
                {
                    value = value
                };
            }
            
            public static implicit operator int(OwnerID value)
            {
                return value.value;
            }

            public bool Equals(OwnerID other)
            {
                return value == other.value;
            }
            
            public override bool Equals(object obj)
            {
                if (!(obj is OwnerID oid)) return false;

                return Equals(oid);
            }

            /// <summary>
            /// The wrapped int serves as its own hash, consistent with Equals comparing only value.
            /// </summary>
            public override int GetHashCode()
            {
                return value;
            }

            public static bool operator ==(OwnerID left, OwnerID right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(OwnerID left, OwnerID right)
            {
                return !left.Equals(right);
            }

            public override string ToString()
            {
                return value.ToString();
            }
        }
        
        /// <summary>
        /// OwnerID is an int, which means we can only safely use 31 bits, since we must exclude negative numbers
        /// because we use -1 to represent "no owner".
        /// 
        /// By converting the negative numbers to the upper half of unsigned numbers, we can safely serialize an owner
        /// id all the way up to 32 bits.
        /// </summary>
        [RealtimeWireType(Serialization.WireType.Varint)]
        private struct OwnerIDSerializer : ISerializer<OwnerID>
        {
            /// <summary>
            /// Length and Write apply the same conversion, so the predicted size matches the bytes
            /// written.
            /// </summary>
            public int Length(OwnerID value)
            {
                return WriteStream.LengthStructUInt(WriteStream.ConvertNegativeOneIntToUInt(value.value));
            }

            public void Write(ref WriteStream stream, OwnerID value)
            {
                stream.WriteStructUInt(WriteStream.ConvertNegativeOneIntToUInt(value.value));
            }

            public void Read(ref ReadStream stream, ref OwnerID value)
            {
                // Reverses the conversion used in Write, so a value written as -1 reads back as
                // -1.
                value = new OwnerID
                {
                    value = ReadStream.ConvertUIntToNegativeOneInt(stream.ReadStructUInt())
                };
            }
        }

        /// <summary>
        /// A trivial (de)serializer for LifetimeFlags
        /// </summary>
        [RealtimeWireType(Serialization.WireType.Varint)]
        private struct LifetimeFlagsSerializer : ISerializer<LifetimeFlags>
        {
            /// <summary>
            /// Flags go out as a plain uint varint. Bits with no named member still survive the
            /// round trip through the casts.
            /// </summary>
            public int Length(LifetimeFlags value)
            {
                return WriteStream.LengthStructUInt((uint) value);
            }

            public void Write(ref WriteStream stream, LifetimeFlags value)
            {
                stream.WriteStructUInt((uint) value);
            }

            public void Read(ref ReadStream stream, ref LifetimeFlags value)
            {
                value = (LifetimeFlags) stream.ReadStructUInt();
            }
        }
    }
}
