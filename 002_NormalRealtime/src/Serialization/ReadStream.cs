using System;
using UnityEngine;

namespace Normal.Realtime.Serialization {
	using static Serialization;

	// Decodes properties from an underlying wire format.
	//
	// The only public API for reading a stream are the Read* methods. They may throw a SerializationException if there
	// was a problem decoding the next property from the wire stream.
	//
	// Some notes about coding conventions:
	//
	//     - The wire format is simple. For the most part, this class just skips between indivual varint32 bytes and
	//       LengthDelimited objects.
	//     - Read* methods decode at the current place on the wire.
	//     - Skip* methods move to the next byte or LengthDelimited sequence.
	//
	// General note: properties should be encoded without prefixing with wire type - that is the job of the stream
	// reader/writer's callers.
	public class ReadStream {
		/// <summary>
		/// Converts the unsigned integer to a signed integer, preserving a value of '0' to mean -1.
		/// e.g. 0 in the incoming stream deserializes to be -1 locally
		///      1 in the incoming stream deserializes to be 0 locally
		///      2 in the incoming stream deserializes to be 1 locally
		/// In this case 0 is a sentinel value to mean the array shouldn't yet contain any objects.
		/// </summary>
		public static int ConvertUIntToNegativeOneInt(uint value) {
			int remoteIndex = ((int)value) - 1;
			if (remoteIndex < -1) { remoteIndex = -1; }
			return remoteIndex;
		}

		/// <summary>
		/// These net-readable deserializers are for the primitive Unity Vector2, Vector3, Quaternion, and Color types.
		/// </summary>
		public static Vector2 Vector2FromBytes(byte[] buffer, int offset = 0) {
			if (offset + 8 > buffer.Length) {
				Debug.LogError("Failed to decode Vector2 from bytes. Buffer isn't large enough.");
				return Vector2.zero;
			}

			Vector2 result;

			int buff_offset = offset;
			result.x = BytesToFloat(buffer, ref buff_offset);
			result.y = BytesToFloat(buffer, ref buff_offset);

			return result;
		}

		public static Vector3 Vector3FromBytes(byte[] buffer, int offset = 0) {
			if (offset + 12 > buffer.Length) {
				Debug.LogError("Failed to decode Vector3 from bytes. Buffer isn't large enough.");
				return Vector3.zero;
			}

			Vector3 result;

			int buff_offset = offset;
			result.x = BytesToFloat(buffer, ref buff_offset);
			result.y = BytesToFloat(buffer, ref buff_offset);
			result.z = BytesToFloat(buffer, ref buff_offset);

			return result;
		}

		public static Quaternion QuaternionFromBytes(byte[] buffer, int offset = 0) {
			// Sanity check the length of the buffer (assumes a single float == 4 bytes)
			if (offset + 16 > buffer.Length) {
				Debug.LogError("Failed to decode Quaternion from bytes. Buffer isn't large enough.");
				return Quaternion.identity;
			}

			Quaternion result;

			int buff_offset = offset;
			result.x = BytesToFloat(buffer, ref buff_offset);
			result.y = BytesToFloat(buffer, ref buff_offset);
			result.z = BytesToFloat(buffer, ref buff_offset);
			result.w = BytesToFloat(buffer, ref buff_offset);

			// If this quaternion results in a zero length, then replace it with an identity quaternion (aka, no rotation) instead
			if (result.x == 0f && result.y == 0f && result.z == 0f && result.w == 0f) {
				result = Quaternion.identity;
			}

			return result;
		}

		public static Color ColorFromBytes(byte[] buffer, int offset = 0) {
			// Sanity check the length of the buffer (assumes a single float == 4 bytes)
			if (offset + 16 > buffer.Length) {
				Debug.LogError("Failed to decode Color from bytes. Buffer isn't large enough.");
				return Color.clear;
			}

			Color result;

			int buff_offset = offset;
			result.r = BytesToFloat(buffer, ref buff_offset);
			result.g = BytesToFloat(buffer, ref buff_offset);
			result.b = BytesToFloat(buffer, ref buff_offset);
			result.a = BytesToFloat(buffer, ref buff_offset);

			return result;
		}

		public static float BytesToFloat(byte[] buffer, ref int offset) {
			// If no conversion is required, take the failfast route.
			if (BitConverter.IsLittleEndian) {
				float result = BitConverter.ToSingle(buffer, offset);
				offset += 4;
				return result;
			}

			byte[] bytes = new byte[4];
			Buffer.BlockCopy(buffer, offset, bytes, 0, 4);
			Array.Reverse(bytes);
			offset += 4;

			// Swap the byte order, then convert.
			return BitConverter.ToSingle(bytes, 0);
		}

		public uint recursionLevelLimit = 64;

		private uint _recursionLevel;
		private ReadBuffer _buffer;
		private int _currentModelEndPosition;
		private uint _lastCollectionTypeID;

		// Caller is expected to track the WireType.
		// This value is checked when we read a value in order to ensure the correct value was read.
		// This is cleared by calling a read function.
		private WireType _requiredWireType = WireType.Bounds;

		public ReadStream(ReadBuffer buffer) {
			_buffer = buffer;
		}

		/// <summary>
		/// This is the main entry point to begin deserializing a model.
		///
		/// Model must be a fresh instance. i.e. It is okay to treat all properties as default immediately after deserialization.
		/// </summary>
		public void DeserializeModel(IStreamReader model, StreamContext context) {
			// Top-level model doesn't read a property ID and wire type, so jump directly to deserializing raw.
			ReadRawModel(model, context);
		}

		// Resets the required wire type once a property has been read.
		internal void FinishProperty() {
			_requiredWireType = WireType.Bounds;
		}

		// Properties are prefixed, rather than suffixed, which makes decoding easier. Just read a tag, deserialize the
		// value, and stream it into model. Don't forget to check the returned bool to determine whether any value was
		// decoded properly.
		public bool ReadNextPropertyID(out uint propertyID) {
			return ReadNextPropertyID(out propertyID, out var _);
		}

		// This method is a version of ReadNextPropertyID() that also returns the WireType the property was encoded in.
		// This is useful when Obnoro protocol changes require different WireTypes for a given property. This method
		// enables the deserialization to support both "old" and "new" WireTypes that may be being decoded.
		public bool ReadNextPropertyID(out uint propertyID, out WireType wireType) {
			if (_requiredWireType != WireType.Bounds) {
				Debug.LogError("ReadStream asked to read next property ID before last property had been read. This is a bug! Make sure to explicitly call SkipProperty() if a property is not needed.");
				SkipProperty();
			}

			// Only read until we reach the end of the buffer
			if (_buffer.bytesRead >= _currentModelEndPosition) {
				propertyID = 0;
				wireType = WireType.Null;
				return false;
			}

			ReadRawPropertyKey(out propertyID, out _requiredWireType);
			wireType = _requiredWireType;

			if (_requiredWireType == WireType.Collection) {
				_lastCollectionTypeID = _buffer.ReadVarint32();
			}

			return true;
		}

		public void ReadNull() {
			if (_requiredWireType != WireType.Null) {
				throw SerializationException.ReadInvalidType(_requiredWireType, WireType.Null);
			}
			_requiredWireType = WireType.Bounds;
		}

		// Read fixed-bit bool, varint encoded
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public bool ReadBool() {
			return ReadVarint32() != 0;
		}

		// Read fixed-bit bytes, varint encoded
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public byte ReadByte() {
			return (byte)ReadVarint32();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public sbyte ReadSByte() {
			return (sbyte)ReadVarint32();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public ushort ReadUShort() {
			return (ushort)ReadVarint32();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public short ReadShort() {
			return (short)ReadVarint32();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public uint ReadUInt() {
			return ReadVarint32();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public int ReadInt() {
			return (int)ReadVarint32();
		}

		public uint ReadVarint32() {
			_requiredWireType = WireType.Bounds;
			return _buffer.ReadVarint32();
		}

		// Read fixed-bit float
		public float ReadFloat() {
			if (_requiredWireType != WireType.Float) {
				throw SerializationException.ReadInvalidType(_requiredWireType, WireType.Float);
			}
			_requiredWireType = WireType.Bounds;
			return _buffer.ReadFloat();
		}

		// Read fixed-bit double
		public double ReadDouble() {
			if (_requiredWireType != WireType.Double) {
				throw SerializationException.ReadInvalidType(_requiredWireType, WireType.Double);
			}
			_requiredWireType = WireType.Bounds;
			return _buffer.ReadDouble();
		}

		public byte[] ReadBytes() {
			if (_requiredWireType != WireType.LengthDelimited) {
				throw SerializationException.ReadInvalidType(_requiredWireType, WireType.LengthDelimited);
			}
			_requiredWireType = WireType.Bounds;
			return ReadRawBytes();
		}

		// Read bytes into a provided buffer of a certain maxlength.
		// The offset within the read data buffer should provided via |offset|.
		//
		// On success, returns the number of bytes read.
		public int ReadBytes(byte[] buffer, int offset, int maxLength) {
			if (_requiredWireType != WireType.LengthDelimited) {
				throw SerializationException.ReadInvalidType(_requiredWireType, WireType.LengthDelimited);
			}
			_requiredWireType = WireType.Bounds;
			return ReadRawBytes(buffer, offset, maxLength);
		}

		public string ReadString() {
			if (_requiredWireType != WireType.LengthDelimited) {
				throw SerializationException.ReadInvalidType(_requiredWireType, WireType.LengthDelimited);
			}
			_requiredWireType = WireType.Bounds;
			return ReadRawString();
		}

		public void ReadModel(IStreamReader value, StreamContext context, bool didForceWriteFullModel = false) {
			if (_requiredWireType != WireType.Model) {
				throw SerializationException.ReadInvalidType(_requiredWireType, WireType.Model);
			}
			_requiredWireType = WireType.Bounds;
			if (didForceWriteFullModel) {
				context = context.AsFullModel();
			}
			ReadRawModel(value, context);
		}

		public ReadBuffer ReadModelAsReadBuffer() {
			if (_requiredWireType != WireType.Model) {
				throw SerializationException.ReadInvalidType(_requiredWireType, WireType.Model);
			}
			_requiredWireType = WireType.Bounds;

			// Take the current ReadBuffer, which has been populated with previous bytes, and hand it back
			var read_buf = _buffer.Copy();

			// Then skip to the next variable-length delimited buffer range.
			SkipRawLengthDelimited();

			return read_buf;
		}

		public uint ReadCollectionTypeID() {
			return _lastCollectionTypeID;
		}

		public void ReadCollection(IStreamReader value, StreamContext context, bool didForceWriteFullModel = false) {
			if (_requiredWireType != WireType.Collection) {
				throw SerializationException.ReadInvalidType(_requiredWireType, WireType.Collection);
			}
			_requiredWireType = WireType.Bounds;
			if (didForceWriteFullModel) {
				context = context.AsFullModel();
			}
			ReadRawModel(value, context);
		}

		public void SkipProperty() {
			switch (_requiredWireType) {
				case WireType.Varint:
					SkipRawVarint32();
					_requiredWireType = WireType.Bounds;
					break;
				case WireType.Float:
					SkipRawFloat();
					_requiredWireType = WireType.Bounds;
					break;
				case WireType.Double:
					SkipRawDouble();
					_requiredWireType = WireType.Bounds;
					break;
				case WireType.LengthDelimited:
					SkipRawLengthDelimited();
					_requiredWireType = WireType.Bounds;
					break;
				case WireType.Model:
					SkipRawLengthDelimited();
					_requiredWireType = WireType.Bounds;
					break;
				case WireType.Collection:
					SkipRawLengthDelimited();
					_requiredWireType = WireType.Bounds;
					break;
				case WireType.Null:
					_requiredWireType = WireType.Bounds;
					break;
				default:
					throw new NotSupportedException("Cannot skip property with wire type " + _requiredWireType + ".");
			}
		}

		private void SkipRawVarint32() {
			_buffer.SkipVarint32();
		}

		private void SkipRawFloat() {
			_buffer.SkipFloat();
		}

		private void SkipRawDouble() {
			_buffer.SkipDouble();
		}

		private void SkipRawLengthDelimited() {
			// LengthDelimited can't be read zero-copy because it's a variable-length unknown-type property.
			var read_length = (int)_buffer.ReadVarint32();
			if (read_length < 0) {
				throw SerializationException.NegativeLengthDelimitedReadLength(read_length);
			}

			_buffer.SkipBytes(read_length);
		}

		private void ReadRawPropertyKey(out uint propertyID, out WireType wireType) {
			uint raw_encoded = _buffer.ReadVarint32();
			propertyID = raw_encoded >> WireTypeBitLength;
			wireType = (WireType)(raw_encoded & WireTypeBitMask);
		}

		/// <summary>
		/// A general version for top-level (i.e. not struct) byte[] fields.
		/// The length prefix is read from the stream, so the caller doesn't need to supply a buffer.
		/// </summary>
		/// <returns>The raw bytes.</returns>
		private byte[] ReadRawBytes() {
			// LengthDelimited can't be read zero-copy because it's a variable-length unknown-type property.
			var read_length = (int)_buffer.ReadVarint32();
			if (read_length < 0) {
				throw SerializationException.NegativeLengthDelimitedReadLength(read_length);
			}

			var read_result = new byte[read_length];
			_buffer.ReadBytes(read_result, 0, read_result.Length);
			return read_result;
		}

		private int ReadRawBytes(byte[] buffer, int offset, int maxLength) {
			// LengthDelimited can't be read zero-copy because it's a variable-length unknown-type property.
			var read_length = (int)_buffer.ReadVarint32();
			if (read_length < 0) {
				throw SerializationException.NegativeLengthDelimitedReadLength(read_length);
			}

			if (read_length > maxLength) {
				throw SerializationException.SuppliedBufferNotLargeEnough(read_length, maxLength);
			}

			_buffer.ReadBytes(buffer, offset, read_length);
			return read_length;
		}

		private string ReadRawString() {
			// LengthDelimited can't be read zero-copy because it's a variable-length unknown-type property.
			var read_length = (int)_buffer.ReadVarint32();
			if (read_length < 0) {
				throw SerializationException.NegativeLengthDelimitedReadLength(read_length);
			}

			return _buffer.ReadString(read_length);
		}

		private void ReadRawModel(IStreamReader model, StreamContext context) {
			_recursionLevel++;
			if (_recursionLevel > recursionLevelLimit) {
				throw SerializationException.RecursionLevelLimitExceeded(recursionLevelLimit);
			}

			// Need to save the model end position since we deserialize recursively.
			var old_model_end_position = _currentModelEndPosition;

			// Make sure we know how big the model is before allowing it to deserialize
			var model_length = (int)_buffer.ReadVarint32();
			if (model_length < 0) {
				throw SerializationException.NegativeModelReadLength(model_length);
			}
			_currentModelEndPosition = _buffer.bytesRead + model_length;

			// Track how many bytes the model consumes so it can be checked against its declared length.
			int start_bytes = _buffer.bytesRead;
			model.Read(this, context);

			var bytes_read = _buffer.bytesRead - start_bytes;
			if (bytes_read != model_length) {
				throw SerializationException.ReadModelBufferLengthIncorrect(bytes_read, model_length);
			}

			// Restore the old model end position.
			_currentModelEndPosition = old_model_end_position;
			_recursionLevel--;
		}

		//
		// Length-delimited struct reads
		//
		public void StartLengthDelimitedStruct() {
			if (_requiredWireType != WireType.LengthDelimited) {
				throw SerializationException.ReadInvalidType(_requiredWireType, WireType.LengthDelimited);
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public byte[] ReadStructBytes() {
			var read_length = (int)_buffer.ReadVarint32();
			if (read_length < 0) {
				throw SerializationException.NegativeLengthDelimitedReadLength(read_length);
			}

			var read_result = new byte[read_length];
			_buffer.ReadBytes(read_result, 0, read_length);

			return read_result;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public bool ReadStructBool() {
			return _buffer.ReadVarint32() != 0;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public byte ReadStructByte() {
			return (byte)_buffer.ReadVarint32();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public sbyte ReadStructSByte() {
			return (sbyte)_buffer.ReadVarint32();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public short ReadStructShort() {
			return (short)_buffer.ReadVarint32();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public ushort ReadStructUShort() {
			return (ushort)_buffer.ReadVarint32();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public int ReadStructInt() {
			return (int)_buffer.ReadVarint32();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public uint ReadStructUInt() {
			return _buffer.ReadVarint32();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public float ReadStructFloat() {
			return _buffer.ReadFloat();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public double ReadStructDouble() {
			return _buffer.ReadDouble();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public string ReadStructString() {
			var read_length = (int)_buffer.ReadVarint32();
			if (read_length <= 0) {
				return string.Empty;
			}

			return _buffer.ReadString(read_length);
		}

		public void FinishLengthDelimitedStruct() {
			_requiredWireType = WireType.Bounds;
		}
	}
}
