/*
 * Holds a value sent on the unreliable channel with no confirmation step. Setting value marks it
 * dirty. Write sends it on an unreliable-channel or full-model write and then clears dirty. Read
 * overwrites the value directly.
 */
namespace Normal.Realtime {
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using Normal.Realtime.Serialization;

	public sealed class UnreliableProperty<T> : IProperty<T> {
		private readonly PropertySerializer<T> serializer;
		private readonly IEqualityComparer<T> comparer;
		private T _value;

		public UnreliableProperty(uint propertyID, T value) {
			this.serializer = new PropertySerializer<T>(propertyID);
			this.comparer = EqualityComparer<T>.Default;
			this._value = value;
			this.dirty = false;
		}

		public T value {
			get => _value;
			set {
				this._value = value;
				this.dirty = true;
			}
		}

		public bool dirty {
			get; private set;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		bool ShouldWrite(StreamContext context) {
			// A full-model write includes the value even when it is clean.
			return context.fullModel || context.unreliableChannel && dirty;
		}

		public int WriteLength(StreamContext context) {
			if (!ShouldWrite(context)) {
				return 0;
			}
			return serializer.Length(_value);
		}

		public bool Write(WriteStream stream, StreamContext context) {
			if (!ShouldWrite(context)) {
				return false;
			}
			serializer.Write(ref stream, _value);

			this.dirty = false;
			return true;
		}

		public bool Read(ReadStream stream, StreamContext context) {
			var old = this._value;
			serializer.Read(ref stream, ref _value);

			// Incoming data replaces any unsent local change, so dirty is cleared; the result
			// reports whether the value differs.
			this.dirty = false;
			return !comparer.Equals(old, _value);
		}
	}
}
