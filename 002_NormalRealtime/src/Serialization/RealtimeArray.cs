using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Normal.Realtime.Serialization {
	public class RealtimeArray<TValue> : RealtimeModel, ICollection, IStreamWriter, IStreamReader, IEnumerable<TValue> where TValue:IModel, new() {
		/// <summary>
		/// Callback for when a child model is added to the array either locally or remotely.
		/// </summary>
		/// <param name="array">The array the model was added to.</param>
		/// <param name="model">Model that triggered the event - there may be other models added to the array at the same time.</param>
		/// <param name="remote">True if the item was added remotely, otherwise false it was added locally.</param>
		public delegate void ModelAdded(RealtimeArray<TValue> array, TValue model, bool remote);
		public event ModelAdded modelAdded;

		private enum Properties : uint {
			ArrayUpdate = (1 << 28) - 1,
		}

		private List<TValue> _storage;

		private LocalChangeCache<ArrayUpdate> _cache;
		private ArrayUpdate _activelyDeserializingInflightArrayUpdate;

		private void SafeDispatchModelAdded(TValue value, bool remote) {
			try {
				modelAdded?.Invoke(this, value, remote);
			} catch (Exception e) {
				Debug.LogException(e);
			}
		}

		public RealtimeArray() : base(null, null) {
			_storage = new List<TValue>();

			_cache = new LocalChangeCache<ArrayUpdate>(() => {
				return new ArrayUpdate(this);
			});
		}

		/// <summary>
		/// Add a Realtime Model to this array.
		/// </summary>
		/// <param name="value">Value.</param>
		public void Add(TValue value) {
			if (value == null) {
				throw new ArgumentException("Cannot store null value.");
			}
			_cache.UpdateLocalCache((ArrayUpdate entry) => {
				entry.updates.Add(value);
				return entry;
			});
			CollectionUtilities.SetParentOnIModel(value, this);
			SafeDispatchModelAdded(value, false);
		}

		public int Count {
			get {
				int count = _storage.Count;
				_cache.IterateThroughCacheOldestFirst((ArrayUpdate entry) => {
					count += entry.updates.Count;
					return false;
				}, inflightOnly: false);
				return count;
			}
		}

		// Public API for clients to use foreach on the array
		public IEnumerator<TValue> GetEnumerator() {
			// Need to produce a new list because we don't actually know how big |_storage| gets while we're iterating over it,
			// so the enumerator can't wrap the underlying list directly.
			var clone = new List<TValue>(_storage);

			// Load any cached updates since this array contains local changes
			_cache.IterateThroughCacheOldestFirst((ArrayUpdate entry) => {
				clone.AddRange(entry.updates);
				return false;
			}, inflightOnly: false);

			foreach (var item in clone) {
				yield return item;
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		// Assumes that the storage and cache don't have many outstanding layers. If that does end up being a problem,
		// it would be best to have the updates contain a start &end index rather than just a set of updates.
		// Or, we could change the cache to only have one layer and push on write always.
		public TValue this[int index] {
			get {
				if (index < _storage.Count) {
					return _storage[index];
				}
				index -= _storage.Count;

				bool didFindValue = false;
				TValue value = default;
				_cache.IterateThroughCacheOldestFirst((ArrayUpdate entry) => {
					var updates = entry.updates;
					if (index < updates.Count) {
						value = updates[index];
						didFindValue = true;
						return true;
					}

					index -= updates.Count;
					return false;
				}, inflightOnly: false);

				if (!didFindValue) {
					throw new IndexOutOfRangeException();
				}

				return value;
			}
		}

		// We write the array as a series of <Index><Model> tuples.
		protected override int WriteLength(StreamContext context) {
			int size = 0;

			if (context.fullModel) {
				_cache.IterateThroughCacheOldestFirst((ArrayUpdate entry) => {
					foreach (var value in entry.updates) {
						_storage.Add(value);
					}
					return false;
				}, inflightOnly: false);
				_cache.Clear();

				uint index = 0;
				foreach (var value in _storage) {
					size += WriteStream.WriteModelLength(index, value, context);
					index++;
				}
			}
			else {
				// Send the local, typed updates only
				if (context.reliableChannel) {
					var cache_entry = _cache.localCache;
					if (cache_entry.updates.Count > 0) {
						size += WriteStream.WriteModelLength((uint)Properties.ArrayUpdate, cache_entry, context, true);
					}
				}

				// Write out any remote events
				uint index = 0;
				foreach (var value in _storage) {
					size += WriteStream.WriteModelLength(index, value, context);
					index++;
				}
			}

			return size;
		}

		protected override void Write(WriteStream stream, StreamContext context) {
			// We now have an entire copy of the array, so just copy everything over
			if (context.fullModel) {
				uint index = 0;
				foreach (var value in _storage) {
					stream.WriteModel(index, value, context);
					index++;
				}
			}
			else {
				// Write out updates only if this is a reliable channel update
				if (context.reliableChannel) {
					if (_cache.localCache.updates.Count > 0) {
						// Push all local updates as a net update, so the receiver knows a new layer has
						// been sent, and to remove remote layers up to that layer.
						var newUpdate = _cache.PushLocalCacheToInflight(context.updateID);
						stream.WriteModel((uint)Properties.ArrayUpdate, newUpdate, context, true);
					}
				}

				// Write out any remote events
				uint index = 0;
				foreach (var value in _storage) {
					stream.WriteModel(index, value, context);
					index++;
				}
			}
		}

		protected override void Read(ReadStream stream, StreamContext context) {
			if (context.fullModel) {
				uint index;
				while (stream.ReadNextPropertyID(out index)) {
					bool wasNewValueCreated = false;

					TValue value = default(TValue);
					// An update occurred on an existing key.
					if (index < _storage.Count) {
						value = _storage[(int)index];
					}
					else {
						value = new TValue();
						CollectionUtilities.SetParentOnIModel(value, this);
						_storage.Add(value);
						wasNewValueCreated = true;
					}

					stream.ReadModel(value, context);

					// Dispatch events only after the _storage has been updated entirely (so accessing the list is safe)
					if (wasNewValueCreated) {
						SafeDispatchModelAdded(value, remote: true);
					}
				}
				return;
			}

			uint propertyID;
			while (stream.ReadNextPropertyID(out propertyID)) {
				// This is a net-level event for synchronizing the models added to the array.
				if (propertyID == (uint)Properties.ArrayUpdate) {
					// Ignore ArrayUpdates on non-reliable channel
					if (context.reliableChannel) {
						_activelyDeserializingInflightArrayUpdate = _cache.RemoveUpdateFromInflight(context.updateID);
						// This will call _ReadArrayUpdate below for each model read (and store into the above _activelyDeserializingInflightArrayUpdate)
						var arrayUpdate = new ArrayUpdate(this);
						stream.ReadModel(arrayUpdate, context, didForceWriteFullModel: true);
					}
					else {
						Debug.LogError("Received ArrayUpdate on unreliable channel. This is an error! Ignoring.");
					}
				}
				else if (propertyID < _storage.Count) {
					// This is an index propagating a change drawn directly from remote. No need to queue this into the current array-wide changes, as we don't know whether this was submitted via a unreliable channel or not.
					stream.ReadModel(_storage[(int)propertyID], context);
				}
				else {
					// Input error - out of rang or non-contiguous property was received - skip property since we don't know what this is.
					Debug.LogError("RealtimeArray received delta update for non-existent index (" + propertyID + ")");
					stream.SkipProperty();
				}
			}
		}

		public void _ReadArrayUpdate(ReadStream stream, StreamContext context, uint propertyID) {
			TValue value = default(TValue);
			bool isNewValue = false;
			if (_activelyDeserializingInflightArrayUpdate != null && propertyID < _activelyDeserializingInflightArrayUpdate.updates.Count) {
				value = _activelyDeserializingInflightArrayUpdate.updates[(int)propertyID];
			}
			else {
				value = new TValue();
				CollectionUtilities.SetParentOnIModel(value, this);
				isNewValue = true;
			}
			stream.ReadModel(value, context);
			_storage.Add(value);

			// Dispatch events only after the _storage has been updated entirely (so accessing the list is safe)
			// We *always* dispatch AFTER mutating _storage so change handlers can immediately recall the array and count properly.
			if (isNewValue) {
				SafeDispatchModelAdded(value, remote: true);
			}
		}

		public uint GetCollectionTypeID() {
			return 2;
		}

		private class ArrayUpdate : IModel, IStreamWriter, IStreamReader {
			// This should only be used to access shared properties, but should _not_ be used to change a shared property
			// directly instead of calling the updating methods in ArrayUpdate's containg RealtimeArray.
			private RealtimeArray<TValue> _array;

			// Assume that later updates imply all before are set.
			// Therefore, it's not valid for an update to be done, encoded/decoded partially and then have another update.
			public List<TValue> updates;

			public ArrayUpdate(RealtimeArray<TValue> array) {
				_array = array;
				updates = new List<TValue>();
			}

			public int WriteLength(StreamContext context) {
				if (context.deltaUpdatesOnly) {
					// No delta updates are written for an array update
					return 0;
				}

				int size = 0;

				// We've decided to send all the values in this array update as a full model update, so write out whole model
				uint index = 0;
				foreach (var value in updates) {
					size += WriteStream.WriteModelLength(index, value, context);
					index++;
				}

				return size;
			}

			public void Write(WriteStream stream, StreamContext context) {
				if (context.deltaUpdatesOnly) {
					// No delta updates are written for an array update
					return;
				}

				uint index = 0;
				foreach (var value in updates) {
					stream.WriteModel(index, value, context);
					index++;
				}
			}

			public void Read(ReadStream stream, StreamContext context) {
				if (context.deltaUpdatesOnly) {
					return;
				}

				uint propertyID;
				while (stream.ReadNextPropertyID(out propertyID)) {
					// The property ID is used to match the entry against the models of the in-flight update.
					_array._ReadArrayUpdate(stream, context, propertyID);
				}
			}
		}
	}
}
