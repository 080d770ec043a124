/*
 * Holds a value sent on the reliable channel and keeps the local value apart from the last
 * confirmed value. Setting value marks it dirty. Write then either treats the value as confirmed,
 * for a full-model write, or subscribes for confirmation of that update ID. Read always stores
 * incoming data in _confirmed but copies it to value only when no local change is dirty or
 * awaiting confirmation.
 */
namespace Normal.Realtime {
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using Normal.Realtime.Serialization;

	public sealed class ReliableProperty<T> : IConfirmedProperty, IProperty<T> {
		private readonly PropertySerializer<T> serializer;
		private readonly IEqualityComparer<T> comparer;

		private T _confirmed;
		private T _value;
		private InflightUpdateSubscription? _inflight;

		public ReliableProperty(uint propertyID, T value) {
			this.serializer = new PropertySerializer<T>(propertyID);
			this.comparer = EqualityComparer<T>.Default;
			this._confirmed = default;
			this._value = value;
			this.dirty = false;
			this._inflight = null;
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
			return context.fullModel || context.reliableChannel && dirty;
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

			// Any earlier subscription is cancelled, so at most one in-flight update is tracked.
			UnsubscribeCallback();

			if (context.fullModel) {
				// All in-flight updates have been invalidated by making
				// a full model update.
				this._confirmed = this._value;
			} else {
				this._inflight = context.inflightUpdateNotifier.Subscribe(context.updateID, this);
			}

			this.dirty = false;
			return true;
		}

		public bool Read(ReadStream stream, StreamContext context) {
			var old = this._value;
			serializer.Read(ref stream, ref _confirmed);

			// A pending local change wins: the incoming value updates only _confirmed, and the
			// method reports no visible change.
			if (dirty || this._inflight != null) {
				return false;
			}

			_value = _confirmed;
			return !comparer.Equals(old, _value);
		}

		public void Confirm(uint updateID) {
			if (this._inflight == null) {
				UnityEngine.Debug.LogError($"ReliableProperty received confirmation for update ID {updateID} but has no inflight update.");
				return;
			}

			if (this._inflight?.updateID != updateID) {
				UnityEngine.Debug.LogError($"ReliableProperty received confirmation for update ID {updateID} but needs confirmation for update ID {this._inflight?.updateID}.");
				return;
			}

			// Copying happens only when there is no newer unsent local change; the in-flight
			// marker is cleared either way.
			if (!dirty) {
				// Copy confirmed to value iff the value is not dirty
				_value = _confirmed;
			}

			this._inflight = null;
		}

		public void UnsubscribeCallback() {
			this._inflight?.Cancel();
			this._inflight = null;
		}
	}
}
