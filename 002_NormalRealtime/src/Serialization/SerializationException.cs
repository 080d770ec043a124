/*
 * Defines the IOException subtype that the serialization layer uses, along with static factories
 * that build it with a fixed message for each failure. The failures covered are property IDs over
 * the limit, write buffer overruns, mismatches between computed and written model lengths, and
 * negative lengths. Also covered are reads past the end of a buffer or of a length-delimited
 * field, exceeding the recursion limit, varints over 64 bits, wire-type mismatches, a container
 * too small for the incoming bytes, and a server model type that differs from the local one. The
 * factories only return the exception, and the caller decides whether to throw it. Because the
 * type derives from IOException, handlers for IOException also catch it.
 */
using System;
using System.IO;

namespace Normal.Realtime.Serialization
{
    using static Serialization;
    public class SerializationException : IOException
    {
        /// <summary>
        /// This is the only constructor. It takes a message and no inner exception.
        /// </summary>
        public SerializationException(string message) : base(message)
        {
        }

        public static SerializationException WriteStreamWriteInvalidPropertyID(uint propertyID)
        {
            return new SerializationException("WriteStream encountered a property ID that is " + 
                "too large to serialize (" + propertyID + "). The maximum supported property ID is " + 
                PropertyIDMaxValue + ".");
        }

        /// <summary>
        /// The message puts the failure on the precomputed length, since that figure is what sized
        /// the buffer being written.
        /// </summary>
        public static SerializationException WriteBufferLengthExceeded(int length)
        {
            return new SerializationException("WriteStream buffer limit exceeded (" + length + 
                "). Check that the serialized message length was precomputed correctly.");
        }

        /// <summary>
        /// Including the model's runtime Type names the class whose length calculation disagreed
        /// with what it actually wrote.
        /// </summary>
        public static SerializationException ModelLengthCalculatedIncorrectly(Type modelType, int actualLength, int calculatedLength)
        {
            return new SerializationException("WriteStream attempted to write model (" + modelType + 
                ") but actual length (" + actualLength + 
                ") didn't match the precalculated length (" + calculatedLength + ").");
        }

        public static SerializationException NegativeModelWriteLength(int length)
        {
            return new SerializationException("WriteStream was given a negative write length from a model (" + 
                length + ")");
        }

        /// <summary>
        /// This covers running past the whole buffer, while the next factory covers running past
        /// the bounds of a single length-delimited property.
        /// </summary>
        public static SerializationException ReadBufferLengthExceeded(int length)
        {
            return new SerializationException("ReadStream buffer limit exceeded (" + length + "). " + 
                "Attempting to read past end of buffer. This usually means the buffer is corrupt or " + 
                "the data model schema has changed.");
        }
        
        public static SerializationException ReadLengthDelimitedBufferLengthExceeded(int length)
        {
            return new SerializationException("ReadStream length delimited buffer limit exceeded (" + length + "). " + 
                "Attempting to read past end of the buffer for a length delimited property. This usually means " +
                "the buffer is corrupt or the data model schema has changed.");
        }
        
        /// <summary>
        /// The message shows the amount read first and the expected length second, so the argument
        /// order matters.
        /// </summary>
        public static SerializationException ReadModelBufferLengthIncorrect(int readLength, int expectedLength)
        {
            return new SerializationException("ReadStream attempted to read model but amount of data read (" + 
                readLength + ") didn't match the expected model length (" + expectedLength + "). " + 
                "This usually means the buffer is corrupt or a field index has been reused.");
        }

        /// <summary>
        /// This takes the configured limit, not the depth actually reached.
        /// </summary>
        public static SerializationException RecursionLevelLimitExceeded(uint recursionLevelLimit)
        {
            return new SerializationException("ReadStream recursion limit exceeded (" + 
                recursionLevelLimit + "). " +
                "This usually means a meliciously crafted message. If that's not the case, increase the " + 
                "recursionLevelLimit on the RealtimeReadStream.");
        }

        /// <summary>
        /// No value is included, since an oversized varint cannot be decoded into one.
        /// </summary>
        public static SerializationException InvalidVarint()
        {
            return new SerializationException("ReadStream encountered an invalid varint (larger than 64 bits).");
        }

        /// <summary>
        /// The expected wire type comes first and the one found second, and both are formatted with
        /// ToString.
        /// </summary>
        public static SerializationException ReadInvalidType(WireType expectedWireType, WireType wireType)
        {
            return new SerializationException("ReadStream was expecting to read a " + expectedWireType.ToString() + 
                " type from the stream, but was asked to read a " + 
                wireType.ToString() + " type. This means the data is corrupt or the data model " + 
                "schema has changed.");
        }

        public static SerializationException NegativeLengthDelimitedReadLength(int length)
        {
            return new SerializationException("ReadStream attempted to deserialize a length " + 
                "delimited property with a negative read length (" + length + ")");
        }
        
        public static SerializationException NegativeModelReadLength(int length)
        {
            return new SerializationException("ReadStream attempted to deserialize a model with " +
                "a negative read length (" + length + ")");
        }

        /// <summary>
        /// Both numbers appear in the message in argument order, with no labels.
        /// </summary>
        public static SerializationException SuppliedBufferNotLargeEnough(int length, int maxLength)
        {
            return new SerializationException("ReadStream attempted to deserialize bytes, but " + 
                "supplied container was not large enough (" + length + ", " + maxLength + ")");
        }

        /// <summary>
        /// The server's model type comes first, then the local one.
        /// </summary>
        public static SerializationException MetaModelSuppliedMismatchedModelType(uint serverModelType, uint localModelType)
        {
            return new SerializationException("MetaModel: Server proposed a model type that doesn't match " + 
                "the one this class is using. This is a bug! (" + serverModelType + ", " + localModelType + ")");
        }
    }
}
