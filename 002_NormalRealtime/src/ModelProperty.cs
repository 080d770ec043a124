namespace Normal.Realtime {
	using Normal.Realtime.Serialization;

	/// <summary>
	/// Wraps a nested model as a property. Collections are written with an extra type ID ahead of
	/// the length, so the reader knows which collection to build.
	/// </summary>
	public sealed class ModelProperty<T> : IProperty<T>
		where T : IModel, new() {
		private readonly PropertyHeader _header;
		private readonly bool _isCollectionModel;
		private readonly uint _collectionTypeID;

		public T value { get; }

		public ModelProperty(uint propertyID, T value) {
			// Decided once per closed generic type. Write and Read both branch on this, so the two
			// sides must agree on it.
			_isCollectionModel = typeof(ICollection).IsAssignableFrom(typeof(T));
			_collectionTypeID = _isCollectionModel ? ((ICollection)value).GetCollectionTypeID() : 0;

			_header = new PropertyHeader(propertyID, _isCollectionModel ? Serialization.Serialization.WireType.Collection : Serialization.Serialization.WireType.Model);
			this.value = value;
		}

		public int WriteLength(StreamContext context) {
			// Zero means the nested model has nothing to send on this channel. The whole property,
			// header included, is then left out unless a full model is being written.
			var length = value.WriteLength(context);
			if (length < 0) {
				throw SerializationException.NegativeModelWriteLength(length);
			} else if (length == 0 && !context.fullModel) {
				return 0;
			}

			// Example: header 1 byte + type ID 1 byte + length prefix 1 byte + 20-byte body gives
			// 23. The exact sizes depend on the encoders.
			int propertyIDLength = WriteStream.LengthPropertyHeader(in _header);
			int collectionTypeIDLength = _isCollectionModel ? WriteStream.LengthStructUInt(_collectionTypeID) : 0;
			int modelLengthLength = WriteStream.LengthStructInt(length);

			return propertyIDLength + collectionTypeIDLength + modelLengthLength + length;
		}

		public bool Write(WriteStream stream, StreamContext context) {
			// Must follow the same skip rule as WriteLength. Otherwise the length reported earlier
			// would not match the bytes written.
			var length = value.WriteLength(context);
			if (length < 0) {
				throw SerializationException.NegativeModelWriteLength(length);
			} else if (length == 0 && !context.fullModel) {
				return false;
			}

			stream.WritePropertyHeader(in _header);
			if (_isCollectionModel) {
				stream.WriteStructUInt(_collectionTypeID);
			}
			// The length prefix goes before the body, so a reader that doesn't know the property
			// can skip it.
			stream.WriteStructInt(length);
			value.Write(stream, context);

			return true;
		}

		public bool Read(ReadStream stream, StreamContext context) {
			if (_isCollectionModel) {
				stream.ReadCollection(value, context);
			} else {
				stream.ReadModel(value, context);
			}

			// @NOTE Always say that a model property changed. Every model
			// is a pointer, so there could have been an invisible change.
			// A deep compare is needed to determine if any model changes
			// are visible, but the deep compare is likely slower than
			// firing a callback that does nothing.
			return true;
		}
	}
}
