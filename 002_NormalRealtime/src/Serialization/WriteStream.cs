using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace Normal.Realtime.Serialization
{
	/// <summary>
	/// Handles serializing a graph of models into a stream of efficiently packed bytes.
	/// </summary>
	public class WriteStream
	{
		#region Value Helpers

		/// <summary>
		/// Converts the int to a uint, where -1 ints are converted to a uint value of zero. This means 
		/// that -1 is the smallest value that can be converted with this function. Useful in conjunction 
		/// with <see cref="WriteVarint32(uint, uint)"/> as it results in reduced bandwidth usage for
		/// values close to zero because of the way unsigned varints work.
		/// 
		/// CAUTION: Incorrect to use when you are encoding negative values greater than -1.
		/// </summary>
		/// <param name="value">The int value to convert.</param>
		public static uint ConvertNegativeOneIntToUInt(int value)
		{
			// Clamp value to -1 so we never get an underflow when we add 1
			if (value < -1) value = -1;

			// Adding 1 shifts -1 to 0 and 0 to 1, so small values stay in a one-byte varint. For
			// example, -1 becomes 0, 5 becomes 6, and -7 is clamped to -1 and also becomes 0.
			return (uint) (value + 1);
		}

        /// <summary>
        /// The number of bytes that is needed to serialize the given Vector2. Can be used to
        /// determine the size of a buffer to allocate when converting a Vector2 to bytes.
        /// </summary>
        public static int Vector2ToBytesLength()
        {
            // Two 4-byte floats give 8 bytes. This must match the number of FloatToBytes calls in
            // Vector2ToBytes, or the buffer overruns.
            return sizeof(float) * 2;
        }

        /// <summary>
        /// Serializes the Vector2 into a byte array.
        /// </summary>
        /// <param name="value">The vector to serialize.</param>
        public static byte[] Vector2ToBytes(Vector2 value)
        {
			byte[] buffer = new byte[Vector2ToBytesLength()];

			// The offset is passed by ref so each FloatToBytes call moves it forward by 4 bytes,
			// which places x at bytes 0-3 and y at bytes 4-7.
			int offset = 0;
			FloatToBytes(value.x, buffer, ref offset);
			FloatToBytes(value.y, buffer, ref offset);

            return buffer;
        }

		/// <summary>
		/// The number of bytes that is needed to serialize the given Vector3. Can be used to
		/// determine the size of a buffer to allocate when converting a Vector3 to bytes.
		/// </summary>
		public static int Vector3ToBytesLength()
		{
			// Three 4-byte floats give 12 bytes, one for each component written in Vector3ToBytes.
			return sizeof(float) * 3;
		}

		/// <summary>
		/// Serializes the Vector3 into a byte array.
		/// </summary>
		/// <param name="value">The vector to serialize.</param>
		public static byte[] Vector3ToBytes(Vector3 value)
		{
			byte[] buffer = new byte[Vector3ToBytesLength()];

			int offset = 0;
			FloatToBytes(value.x, buffer, ref offset);
			FloatToBytes(value.y, buffer, ref offset);
			FloatToBytes(value.z, buffer, ref offset);

			return buffer;
		}

		/// <summary>
		/// The number of bytes that is needed to serialize the given Quaternion. Can be used to
		/// determine the size of a buffer to allocate when converting a Quaternion to bytes.
		/// </summary>
		public static int QuaternionToBytesLength()
		{
			// Four 4-byte floats give 16 bytes, in x, y, z, w order.
			return sizeof(float) * 4;
		}

		/// <summary>
		/// Serializes the Quaternion into a byte array.
		/// </summary>
		/// <param name="value">The quaternion to serialize.</param>
		public static byte[] QuaternionToBytes(Quaternion value)
		{
			byte[] buffer = new byte[QuaternionToBytesLength()];

			int offset = 0;
			FloatToBytes(value.x, buffer, ref offset);
			FloatToBytes(value.y, buffer, ref offset);
			FloatToBytes(value.z, buffer, ref offset);
			FloatToBytes(value.w, buffer, ref offset);

			return buffer;
		}

		/// <summary>
		/// The number of bytes that is needed to serialize a color. Can be used to
		/// determine the size of a buffer to allocate when converting a color to bytes.
		/// </summary>
		public static int ColorToBytesLength()
		{
			// Four 4-byte floats give 16 bytes, in r, g, b, a order.
			return sizeof(float) * 4;
		}

		/// <summary>
		/// Serializes the color into a byte array.
		/// </summary>
		/// <param name="value">The color to serialize.</param>
		public static byte[] ColorToBytes(Color value)
		{
			byte[] buffer = new byte[ColorToBytesLength()];

			int offset = 0;
			FloatToBytes(value.r, buffer, ref offset);
			FloatToBytes(value.g, buffer, ref offset);
			FloatToBytes(value.b, buffer, ref offset);
			FloatToBytes(value.a, buffer, ref offset);

			return buffer;
		}

		/// <summary>
		/// The number of bytes that is needed to serialize a float. Can be used to
		/// determine the size of a buffer to allocate when converting a float to bytes.
		/// </summary>
		public static int FloatToBytesLength()
		{
			return sizeof(float);
		}

		/// <summary>
		/// Serializes the float into a preallocated byte buffer.
		/// </summary>
		/// <param name="value">The value to serialize.</param>
		/// <param name="buffer">The buffer to serialize into.</param>
		/// <param name="offset">The offset to start writing data at inside the buffer.</param>
		public static void FloatToBytes(float value, byte[] buffer, ref int offset)
		{
			// BitConverter allocates a new 4-byte array on every call, so each component costs one
			// small allocation.
			byte[] bytes = BitConverter.GetBytes(value);
			// The output is always little-endian, whatever the host byte order, so readers on any
			// platform see the same bytes.
			if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);

			// The caller must leave at least 4 bytes of room after the offset. Otherwise the array
			// write throws IndexOutOfRangeException.
			buffer[offset++] = bytes[0];
			buffer[offset++] = bytes[1];
			buffer[offset++] = bytes[2];
			buffer[offset++] = bytes[3];
		}

        #endregion

        #region Length Calculators

        /// <summary>
        /// The number of bytes that will be consumed when writing the property to the stream.
        /// </summary>
        public static int WriteNullLength(uint propertyID)
        {
            int length = 0;

            // A null property is the key alone and has no payload.
            length += WriteRawPropertyKeyLength(propertyID, Serialization.WireType.Null);

            return length;
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing the property to the stream.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="value">The value that will be written.</param>
        public static int WriteVarint32Length(uint propertyID, uint value)
        {
            int length = 0;

            length += WriteRawPropertyKeyLength(propertyID, Serialization.WireType.Varint);
            length += WriteRawVarint32Length(value);

            return length;
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing the property to the stream.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        public static int WriteFloatLength(uint propertyID)
        {
            int length = 0;

            // A float payload is a fixed 4 bytes and does not depend on the value, so only the key
            // length varies.
            length += WriteRawPropertyKeyLength(propertyID, Serialization.WireType.Float);
            length += WriteRawFloatLength();

            return length;
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing the property to the stream.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        public static int WriteDoubleLength(uint propertyID)
        {
            int length = 0;

            length += WriteRawPropertyKeyLength(propertyID, Serialization.WireType.Double);
            // A double payload is a fixed 8 bytes.
            length += WriteRawDoubleLength();

            return length;
        }


        /// <summary>
        /// The number of bytes that will be consumed when writing the property to the stream.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="numberOfBytes">The number of bytes that will be written (i.e. byte array size). The actual bytes are not validated.</param>
        [Obsolete("WriteBytesLength without a byte array reference is obsolete. Please recompile your models.")]
        public static int WriteBytesLength(uint propertyID, int numberOfBytes)
        {
            int length = 0;

            length += WriteRawPropertyKeyLength(propertyID, Serialization.WireType.LengthDelimited);
            length += WriteRawBytesLength(numberOfBytes);

            return length;
        }

		/// <summary>
		/// The number of bytes that will be consumed when writing the property to the stream.
		/// </summary>
		/// <param name="propertyID">The property to write to.</param>
		/// <param name="value">The value that will be written.</param>
		public static int WriteBytesLength(uint propertyID, byte[] value)
		{
			int length = 0;

			length += WriteRawPropertyKeyLength(propertyID, Serialization.WireType.LengthDelimited);
			// A null array is counted as length zero, which matches WriteRawBytes writing a zero
			// length prefix and no data.
			length += WriteRawBytesLength(value);

			return length;
		}

		/// <summary>
		/// The number of bytes that will be consumed when writing the property to the stream.
		/// </summary>
		/// <param name="propertyID">The property to write to.</param>
		/// <param name="value">The value that will be written.</param>
		public static int WriteStringLength(uint propertyID, string value)
        {
            int length = 0;

            length += WriteRawPropertyKeyLength(propertyID, Serialization.WireType.LengthDelimited);
            length += WriteRawStringLength(value);

            return length;
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing the property and model to the stream.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="model">The model to write.</param>
        /// <param name="context">The context the <see cref="model"/> will be serialized in.</param>
        public static int WriteModelLength(uint propertyID, IStreamWriter model, StreamContext context, bool forceWriteFullModel = false)
        {
            // Forcing a full model changes the context first, so both the length query and the
            // empty check use the full-model rules.
            if (forceWriteFullModel) context = context.AsFullModel();

            int modelWriteLength = GetModelWriteLength(model, context);
            // In delta mode a model with nothing to send adds zero bytes: no key and no length.
            // This must match the same check in WriteModel, or the precomputed size will differ
            // from the bytes written.
            if (modelWriteLength == 0 && !context.fullModel)
            {
                return 0;
            }

            int length = 0;

            length += WriteRawPropertyKeyLength(propertyID, Serialization.WireType.Model);
            length += WriteRawModelLength(model, modelWriteLength, context);

            return length;
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing the property and collection to the stream.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="collection">The collection to write.</param>
        /// <param name="context">The context the <see cref="collection"/> will be serialized in.</param>
        public static int WriteCollectionLength(uint propertyID, ICollection collection, StreamContext context, bool forceWriteFullModel = false)
        {
            if (forceWriteFullModel) context = context.AsFullModel();

            int collectionWriteLength = GetModelWriteLength(collection, context);
            // This mirrors the skip rule in WriteCollection. A collection with no deltas
            // contributes nothing unless a full model is requested.
            if (collectionWriteLength == 0 && !context.fullModel)
            {
                return 0;
            }

            int length = 0;

            length += WriteRawPropertyKeyLength(propertyID, Serialization.WireType.Collection);
            length += WriteRawCollectionLength(collection, collectionWriteLength, context);

            return length;
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing out a property key.
        /// </summary>
        private static int WriteRawPropertyKeyLength(uint propertyID, Serialization.WireType wireType)
        {
            // This packs the key the same way as WriteRawPropertyKey but does not check the range.
            // An ID over 29 bits has its top bits shifted out, so the length can be undercounted
            // here while the write itself throws.
            uint propertyKey = (propertyID << Serialization.WireTypeBitLength) | (byte)wireType;
            return WriteRawVarint32Length(propertyKey);
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing out a byte.
        /// </summary>
        private static int WriteRawByteLength()
        {
            return sizeof(byte);
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing out a Varint32.
        /// </summary>
        private static int WriteRawVarint32Length(uint value)
        {
            // Each varint byte holds 7 bits. For example, 127 takes 1 byte, 128 takes 2, 16384
            // takes 3, 2097152 takes 4, and any value of 2^28 or more takes 5.
            if ((value & 0xFFFFFF80) == 0) return 1;
            if ((value & 0xFFFFC000) == 0) return 2;
            if ((value & 0xFFE00000) == 0) return 3;
            if ((value & 0xF0000000) == 0) return 4;

            return 5;
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing out a float.
        /// </summary>
        private static int WriteRawFloatLength()
        {
            return sizeof(float);
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing out a double.
        /// </summary>
        private static int WriteRawDoubleLength()
        {
            return sizeof(double);
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing out a byte array.
        /// </summary>
        /// <param name="numberOfBytes">The number of bytes that will be written.</param>
        [Obsolete("WriteRawBytesLength without a byte array reference is obsolete. Please recompile your models.")]
        private static int WriteRawBytesLength(int numberOfBytes)
        {
            int length = 0;

            length += WriteRawVarint32Length((uint) numberOfBytes);
            length += numberOfBytes;

            return length;
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing out a byte array.
        /// </summary>
        /// <param name="value">The bytes that will be written. Can be null.</param>
        private static int WriteRawBytesLength(byte[] value)
        {
            // Null and empty arrays both encode as a single zero length byte.
            int numberOfBytes = value != null ? value.Length : 0;

            int length = 0;

            length += WriteRawVarint32Length((uint) numberOfBytes);
            length += numberOfBytes;

            return length;
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing out a string.
        /// </summary>
        /// <param name="value">The string that will be written. Can be null.</param>
        private static int WriteRawStringLength(string value)
        {
            // The length prefix counts UTF-8 bytes, not characters. For example, "é" is 1 char but
            // 2 bytes, giving a total of 3.
            int numberOfBytes = value != null ? UTF8Encoding.UTF8.GetByteCount(value) : 0;

            int length = 0;

            length += WriteRawVarint32Length((uint) numberOfBytes);
            length += numberOfBytes;

            return length;
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing out a model.
        /// </summary>
        /// <param name="model">The model that will be written. Will not be null.</param>
        /// <param name="context">The context the model will be serialized in.</param>
        private static int WriteRawModelLength(IStreamWriter model, StreamContext context)
        {
            // We must load the length to accommodate for dynamically sized models (i.e. Collection/List<T> models)
            int modelWriteLength = GetModelWriteLength(model, context);
            return WriteRawModelLength(model, modelWriteLength, context);
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing out a model.
        /// </summary>
        /// <param name="model">The model that will be written. Will not be null.</param>
        /// <param name="modelWriteLength">The length of the model, this should have been loaded from GetModelWriteLength</param>
        /// <param name="context">The context the model will be serialized in.</param>
        private static int WriteRawModelLength(IStreamWriter model, int modelWriteLength, StreamContext context)
        {
            int length = 0;

            // The prefix holds the model's byte length, followed by exactly that many bytes of
            // model payload.
            length += WriteRawVarint32Length((uint)modelWriteLength);
            length += modelWriteLength;

            return length;
        }
        /// <summary>
        /// The number of bytes that will be consumed when writing out a collection.
        /// </summary>
        /// <param name="collection">The collection that will be written. Will not be null.</param>
        /// <param name="context">The context the collection will be serialized in.</param>
        private static int WriteRawCollectionLength(ICollection collection, StreamContext context)
        {
            // We must load the length to accommodate for dynamically sized models (i.e. Collection/List<T> models)
            int collectionWriteLength = GetModelWriteLength(collection, context);
            return WriteRawCollectionLength(collection, collectionWriteLength, context);
        }

        /// <summary>
        /// The number of bytes that will be consumed when writing out a collection.
        /// </summary>
        /// <param name="collection">The collection that will be written. Will not be null.</param>
        /// <param name="collectionWriteLength">The length of the collection, this should have been loaded from GetModelWriteLength</param>
        /// <param name="context">The context the collection will be serialized in.</param>
        private static int WriteRawCollectionLength(ICollection collection, int collectionWriteLength, StreamContext context)
        {
            int length = 0;

            // A collection also writes its type ID before the length, which makes it at least one
            // byte bigger than a model of the same payload size.
            length += WriteRawVarint32Length(collection.GetCollectionTypeID());
            length += WriteRawVarint32Length((uint)collectionWriteLength);
            length += collectionWriteLength;

            return length;
        }

        /// <summary>
        /// All size and skip decisions go through this method, so a negative WriteLength from a
        /// model fails here instead of being cast to a huge uint prefix.
        /// </summary>
        private static int GetModelWriteLength(IStreamWriter model, StreamContext context)
        {
            // This may be called more than once per write: once for sizing and again in the write
            // path. WriteLength must therefore give the same result both times for a given
            // context.
            int modelWriteLength = model.WriteLength(context);  
            if (modelWriteLength < 0) {
                throw SerializationException.NegativeModelWriteLength(modelWriteLength);
            }
            return modelWriteLength;
        }

        #endregion


        /// <summary>
        /// The write buffer that this WriteStream will write to.
        /// </summary>
        private WriteBuffer _buffer;


        /// <summary>
        /// Constructs a new write stream using the given buffer to write bytes to.
        /// </summary>
        /// <param name="buffer">The buffer to use when writing bytes to memory.</param>
        public WriteStream(WriteBuffer buffer)
        {
            _buffer = buffer;
        }


        /// <summary>
        /// Writes the given model to the stream, using the given context.
        /// 
        /// Stream state:
        /// 
        /// If the context is not for delta updates only (i.e. context.deltaUpdatesOnly is false), the stream
        /// will be in a state where it contains a write length followed by a model payload.
        /// 
        /// If the context is for delta updates only (i.e. context.deltaUpdatesOnly is true), the stream will
        /// be in a state where it contains a varint containing the updateID (if the context specified
        /// reliable, otherwise it encodes nothing), followed by a varint containing the encoded packet
        /// room time, followed by a write length and the delta update model payload.
        /// If the model does not have any changes to write no bytes are written (not even the 0-byte write length).
        /// </summary>
        /// <param name="model">The model to write.</param>
        /// <param name="context">The context to serialized the model in.</param>
        public void SerializeModel(IStreamWriter model, StreamContext context)
        {
            // Delta packets put an optional update ID and the room time ahead of the model.
            // Full-model writes have neither of these.
            if (context.deltaUpdatesOnly)
            {
                // Check if there are any deltas to write
                if (GetModelWriteLength(model, context) == 0) {
                    return;
                }

                // The update ID is only sent on the reliable channel, so the reader must know the
                // channel to parse this header.
                if (context.reliableChannel) {
                    _buffer.WriteVarint32(context.updateID);
                }

                uint roomTime = StreamContextRoomTime.EncodeRoomTime(context.packetRoomTime);
                _buffer.WriteVarint32(roomTime);
            }

            // WriteLength is evaluated again here. A model whose length changed since the check
            // above will fail the length check in WriteRawModel.
            WriteRawModel(model, context);
        }

        /// <summary>
        /// Writes a null property into the stream.
        /// 
        /// Stream state:
        /// 
        /// Before the method is called, the stream can contain data.
        /// After the method has returned, the stream will be in a state where it contains a null property.
        /// </summary>
        /// <param name="propertyID">The property ID to write the null to.</param>
        public void WriteNull(uint propertyID)
        {
            WriteRawPropertyKey(propertyID, Serialization.WireType.Null);
        }

        /// <summary>
        /// Writes the given value into the stream.
        /// 
        /// Stream state:
        /// 
        /// Before the method is called, the stream can contain data.
        /// After the method has returned, the stream will be in a state where it contains a property value.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="value">The value to write.</param>
        public void WriteVarint32(uint propertyID, uint value)
        {
            WriteRawPropertyKey(propertyID, Serialization.WireType.Varint);
            _buffer.WriteVarint32(value);
        }

        /// <summary>
        /// Writes the given value into the stream.
        /// 
        /// Stream state:
        /// 
        /// Before the method is called, the stream can contain data.
        /// After the method has returned, the stream will be in a state where it contains a property value.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="value">The value to write.</param>
        public void WriteFloat(uint propertyID, float value) {
            WriteRawPropertyKey(propertyID, Serialization.WireType.Float);
            _buffer.WriteFloat(value);
        }

        /// <summary>
        /// Writes the given value into the stream.
        /// 
        /// Stream state:
        /// 
        /// Before the method is called, the stream can contain data.
        /// After the method has returned, the stream will be in a state where it contains a property value.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="value">The value to write.</param>
        public void WriteDouble(uint propertyID, double value)
        {
            WriteRawPropertyKey(propertyID, Serialization.WireType.Double);
            _buffer.WriteDouble(value);
        }

        /// <summary>
        /// Writes the given value into the stream.
        /// 
        /// Stream state:
        /// 
        /// Before the method is called, the stream can contain data.
        /// After the method has returned, the stream will be in a state where it contains a property value.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="value">The value to write.</param>
        public void WriteBytes(uint propertyID, byte[] value)
        {
            WriteRawPropertyKey(propertyID, Serialization.WireType.LengthDelimited);
            WriteRawBytes(value);
        }

        /// <summary>
        /// Writes the given value into the stream.
        /// 
        /// Stream state:
        /// 
        /// Before the method is called, the stream can contain data.
        /// After the method has returned, the stream will be in a state where it contains a property value.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="value">The value to write.</param>
        public void WriteBytes(uint propertyID, byte[] value, int offset, int length) {
            WriteRawPropertyKey(propertyID, Serialization.WireType.LengthDelimited);
            WriteRawBytes(value, offset, length);
        }

        /// <summary>
        /// Writes the given value into the stream.
        /// 
        /// Stream state:
        /// 
        /// Before the method is called, the stream can contain data.
        /// After the method has returned, the stream will be in a state where it contains a property value.
        /// </summary>
        /// <remarks>
        /// How does a null string differ from an empty string? Null string is a special case and takes only 1 byte on the write stream.
        /// It works at compression time because on the other side of the connection, the default value of a string is a null so any missing
        /// string on the read side must be a null string.
        /// </remarks>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="value">The value to write.</param>
        public void WriteString(uint propertyID, string value)
        {
            WriteRawPropertyKey(propertyID, Serialization.WireType.LengthDelimited);
            WriteRawString(value);
        }

        /// <summary>
        /// Writes the given model into the stream.
        /// 
        /// Stream state:
        /// 
        /// Before the method is called, the stream can contain data.
        /// After the method has returned, the stream will be in a state where it contains a property value.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="value">The model to write.</param>
        /// <param name="context">The context to serialize <see cref="value"/> in.</param>
        public void WriteModel(uint propertyID, IStreamWriter value, StreamContext context, bool forceWriteFullModel = false)
        {
            if (forceWriteFullModel) context = context.AsFullModel();

            int modelWriteLength = GetModelWriteLength(value, context);
            // Skipping writes no key, so on the read side an absent property means "unchanged" in
            // delta updates. Full-model writes always emit the key, even for a zero-length model.
            if (modelWriteLength == 0 && !context.fullModel)
            {
                return;
            }

            // The key is written only after the skip decision, so the stream never holds a key
            // without its model body.
            WriteRawPropertyKey(propertyID, Serialization.WireType.Model);
            WriteRawModel(value, modelWriteLength, context);
        }

        /// <summary>
        /// Writes the given collection into the stream.
        /// 
        /// Stream state:
        /// 
        /// Before the method is called, the stream can contain data.
        /// After the method has returned, the stream will be in a state where it contains a property value.
        /// </summary>
        /// <param name="propertyID">The property to write to.</param>
        /// <param name="value">The collection to write.</param>
        /// <param name="context">The context to serialize <see cref="value"/> in.</param>
        public void WriteCollection(uint propertyID, ICollection value, StreamContext context, bool forceWriteFullModel = false)
        {
            if (forceWriteFullModel) context = context.AsFullModel();

            int collectionWriteLength = GetModelWriteLength(value, context);
            if (collectionWriteLength == 0 && !context.fullModel)
            {
                return;
            }

            WriteRawPropertyKey(propertyID, Serialization.WireType.Collection);
            WriteRawCollection(value, collectionWriteLength, context);
        }


        /// <summary>
        /// Writes a property header into the buffer.
        /// 
        /// Stream state will contain the following:
        /// 
        /// Wire type - 3 bits
        /// Property ID - N bits (up to 29 bits)
        /// </summary>
        /// <param name="propertyID">The property ID to write.</param>
        /// <param name="wireType">The wire type to write.</param>
        private void WriteRawPropertyKey(uint propertyID, Serialization.WireType wireType)
        {
            // Check range on the propertyID because it might have bit 30 or 31 set, but would come
            // out as zero here because they would be shifted off of a 32-bit value.
            if (propertyID > Serialization.PropertyIDMaxValue)
            {
                throw SerializationException.WriteStreamWriteInvalidPropertyID(propertyID);
            }

            // The ID takes the high 29 bits and the wire type the low 3. For example, ID 5 with
            // Model (5) gives (5<<3)|5 = 45, which fits in one varint byte.
            uint propertyKey = (propertyID << Serialization.WireTypeBitLength) | (byte) wireType;

            _buffer.WriteVarint32(propertyKey);
        }

        /// <summary>
        /// Writes the given bytes to the stream, including the write length so they can be read out correctly on the other side.
        /// 
        /// Stream state will contain the following:
        /// 
        /// Write length - Varint
        /// Bytes - N bytes ([0-Length])
        /// </summary>
        /// <param name="value">The bytes to write. Can be null.</param>
        private void WriteRawBytes(byte[] value)
        {
            // Null is sent as length 0, so the reader cannot tell a null array from an empty one.
            _buffer.WriteVarint32(value != null ? (uint)value.Length : 0u);
            if (value != null)
            {
                _buffer.WriteBytes(value);
            }
        }

        private void WriteRawBytes(byte[] value, int offset, int length) {
            // The prefix uses the length argument, so the bytes written and the declared length
            // always agree. The offset and length are passed through to the buffer unchecked.
            _buffer.WriteVarint32((uint) length);
            _buffer.WriteBytes(value, offset, length);
        }

        /// <summary>
        /// Writes the given string to the stream, including the write length so it can be read out correctly on the other side.
        /// 
        /// Stream state will contain the following:
        /// 
        /// Write length - Varint
        /// String - N bytes ([0-Length])
        /// </summary>
        /// <param name="value">The string to write.</param>
        private void WriteRawString(string value)
        {
            // Null and "" both encode as a zero length with no bytes after it.
            int numberOfBytes = value != null ? UTF8Encoding.UTF8.GetByteCount(value) : 0;
            _buffer.WriteVarint32((uint)numberOfBytes);
            // The byte count is passed on so the buffer does not need to encode the string a
            // second time to size it.
            if (numberOfBytes > 0)
            {
                _buffer.WriteString(value, numberOfBytes);
            }
        }

        /// <summary>
        /// Writes the given model to the stream, including the model length followed by the model content.
        /// This will load the model's write length on the "fly". This write length query, evaluates the size
        /// of the model when serialized. For example, the size of a Collection or List&lt;T&gt; model can vary since
        /// the count of items can change over time. In these cases, we need to load the write length dynamically.
        /// 
        /// Stream state will contain the following:
        /// 
        /// Model length - Varint
        /// Model - N bytes ([0-Length])
        /// </summary>
        /// <param name="model">The model to write.</param>
        /// <param name="context">The context to serialize the <see cref="model"/> in.</param>
        private void WriteRawModel(IStreamWriter model, StreamContext context)
        {
            int modelWriteLength = GetModelWriteLength(model, context);
            WriteRawModel(model, modelWriteLength, context);
        }

        /// <summary>
        /// Writes the given model to the stream, including the model length followed by the model content
        /// 
        /// Stream state will contain the following:
        /// 
        /// Model length - Varint
        /// Model - N bytes ([0-Length])
        /// </summary>
        /// <param name="model">The model to write.</param>
        /// <param name="modelWriteLength">The model length</param>
        /// <param name="context">The context to serialize the <see cref="model"/> in.</param>
        private void WriteRawModel(IStreamWriter model, int modelWriteLength, StreamContext context)
        {
            _buffer.WriteVarint32((uint)modelWriteLength);

            // The write position is recorded so the model's real output can be compared with the
            // length prefix already written.
            int numberOfBytesWrittenBeforeNestedModel = _buffer.bytesWritten;

            model.Write(this, context);

            int numberOfBytesWritten = _buffer.bytesWritten - numberOfBytesWrittenBeforeNestedModel;
            // A mismatch means the prefix no longer matches the body and the reader would
            // misalign, so serialization stops with an exception.
            if (numberOfBytesWritten != modelWriteLength)
            {
                throw SerializationException.ModelLengthCalculatedIncorrectly(model.GetType(), numberOfBytesWritten,
                    modelWriteLength);
            }
        }

        /// <summary>
        /// Writes the given collection to the stream, including the collection length followed by the collection content.
        /// 
        /// Stream state will contain the following:
        /// 
        /// Collection type ID - Varint
        /// Model length - Varint
        /// Model - N bytes ([0-Length])
        /// </summary>
        /// <param name="collection">The collection to write.</param>
        /// <param name="context">The context to serialize the <see cref="collection"/> in.</param>
        private void WriteRawCollection(ICollection collection, StreamContext context)
        {
            var collectionWriteLength = GetModelWriteLength(collection, context);
            WriteRawCollection(collection, collectionWriteLength, context);
        }

        /// <summary>
        /// Writes the given collection to the stream, including the collection length followed by the collection content.
        /// 
        /// Stream state will contain the following:
        /// 
        /// Collection type ID - Varint
        /// Model length - Varint
        /// Model - N bytes ([0-Length])
        /// </summary>
        /// <param name="collection">The collection to write.</param>
        /// <param name="collectionWriteLength">The collection length</param>
        /// <param name="context">The context to serialize the <see cref="collection"/> in.</param>
        private void WriteRawCollection(ICollection collection, int collectionWriteLength, StreamContext context)
        {
            // The type ID goes ahead of the length prefix so the reader can pick the collection
            // type before reading the body.
            _buffer.WriteVarint32(collection.GetCollectionTypeID());
            WriteRawModel(collection, collectionWriteLength, context);
        }

#region Deprecated Write Methods
        #region Length-Only

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructBool")]
        public static int LengthBool(bool value)
        {
            return LengthStructBool(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthStructBool(bool value)
        {
            // A bool is sent as a varint and always takes 1 byte.
            return WriteRawVarint32Length(value ? 1u : 0u);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructByte")]
        public static int LengthByte(byte value)
        {
            return LengthStructByte(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthStructByte(byte value)
        {
            return LengthStructVarint32(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructSByte")]
        public static int LengthSByte(sbyte value)
        {
            return LengthStructSByte(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthStructSByte(sbyte value)
        {
            // A negative sbyte sign-extends to a large uint, so -1 takes 5 bytes. Small
            // non-negative values take 1 byte.
            return LengthStructVarint32((uint) value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructUShort")]
        public static int LengthUShort(ushort value)
        {
            return LengthStructUShort(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthStructUShort(ushort value)
        {
            return LengthStructVarint32(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructShort")]
        public static int LengthShort(short value)
        {
            return LengthStructShort(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthStructShort(short value)
        {
            // Negative shorts sign-extend the same way and take 5 bytes.
            return LengthStructVarint32((uint) value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructUInt")]
        public static int LengthUInt(uint value)
        {
            return LengthStructUInt(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthStructUInt(uint value)
        {
            return LengthStructVarint32(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructInt")]
        public static int LengthInt(int value)
        {
            return LengthStructInt(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthStructInt(int value)
        {
            // A negative int is cast without zigzag encoding and always takes 5 bytes.
            // ConvertNegativeOneIntToUInt keeps -1 at 1 byte.
            return LengthStructVarint32((uint) value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructFloat")]
        public static int LengthFloat(float value)
        {
            return LengthStructFloat(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthStructFloat(float value)
        {
            return WriteRawFloatLength();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructDouble")]
        public static int LengthDouble(double value)
        {
            return LengthStructDouble(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthStructDouble(double value)
        {
            return WriteRawDoubleLength();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructString")]
        public static int LengthString(string value)
        {
            return LengthStructString(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthStructString(string value)
        {
            return WriteRawStringLength(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructBytes")]
        public static int LengthBytes(byte[] value)
        {
            return LengthStructBytes(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthStructBytes(byte[] value)
        {
            return WriteRawBytesLength(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#LengthStructVarint32")]
        static int LengthVarint32(uint value)
        {
            return LengthStructVarint32(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static int LengthStructVarint32(uint value)
        {
            return WriteRawVarint32Length(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int LengthPropertyHeader(in PropertyHeader header)
        {
            // Unlike WritePropertyHeader, this does not check the ID range.
            return WriteRawPropertyKeyLength(header.propertyID, header.propertyWireType);
        }

        #endregion

        #region Write

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#WriteStructBool")]
        public void WriteBool(bool value)
        {
            WriteStructBool(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteStructBool(bool value)
        {
            _buffer.WriteVarint32(value ? 1u : 0u);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#WriteStructByte")]
        public void WriteByte(byte value)
        {
            WriteStructByte(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteStructByte(byte value)
        {
            _buffer.WriteVarint32(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#WriteStructSByte")]
        public void WriteSByte(sbyte value)
        {
            WriteStructSByte(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteStructSByte(sbyte value)
        {
            // This must stay the same cast as LengthStructSByte, or the computed model length will
            // differ from the bytes written.
            _buffer.WriteVarint32((uint) value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#WriteStructUShort")]
        public void WriteUShort(ushort value)
        {
            WriteStructUShort(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteStructUShort(ushort value)
        {
            _buffer.WriteVarint32(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#WriteStructShort")]
        public void WriteShort(short value)
        {
            WriteStructShort(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteStructShort(short value)
        {
            _buffer.WriteVarint32((uint) value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#WriteStructUInt")]
        public void WriteUInt(uint value)
        {
            WriteStructUInt(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteStructUInt(uint value)
        {
            _buffer.WriteVarint32(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#WriteStructInt")]
        public void WriteInt(int value)
        {
            WriteStructInt(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteStructInt(int value)
        {
            // This uses the same unsigned cast as LengthStructInt, so the sizes agree.
            _buffer.WriteVarint32((uint) value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#WriteStructInt")]
        public void WriteFloat(float value)
        {
            WriteStructFloat(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteStructFloat(float value)
        {
            _buffer.WriteFloat(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#WriteStructDouble")]
        public void WriteDouble(double value)
        {
            WriteStructDouble(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteStructDouble(double value)
        {
            _buffer.WriteDouble(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#WriteStructString")]
        public void WriteString(string value)
        {
            WriteStructString(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteStructString(string value)
        {
            WriteRawString(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use WriteStream#WriteStructBytes")]
        public void WriteBytes(byte[] value)
        {
            WriteStructBytes(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteStructBytes(byte[] value)
        {
            WriteRawBytes(value);
        }

        /// <summary>
        /// Writes the wire type and property ID into the stream. This is the header before any
        /// value that is written after it.
        /// 
        /// Stream state:
        /// 
        /// After the method has returned, the stream will be in a state where it contains a 
        /// property header (wire type followed by property ID).
        /// </summary>
        /// <param name="header">The property header to write.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WritePropertyHeader(in PropertyHeader header)
        {
            // This goes through the range-checked key writer, so an ID above 29 bits throws
            // instead of being truncated.
            WriteRawPropertyKey(header.propertyID, header.propertyWireType);
        }

        #endregion
#endregion
    }
}
