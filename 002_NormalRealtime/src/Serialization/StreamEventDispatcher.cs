/*
 * Keeps one-shot callbacks keyed by update ID: AddStreamCallback files a callback under an ID, and
 * InvokeCallbacksForUpdateID later calls each callback still filed under that ID, then empties
 * that set. Adding a callback while callbacks are running throws, and an exception from a callback
 * is logged rather than rethrown, so the remaining callbacks still run.
 */
using System;
using System.Collections.Generic;

namespace Normal.Realtime.Serialization {

	public class StreamEventDispatcher {

		public delegate void StreamUpdateCallback(uint updateID);

		private bool _mutationLock;
		/// <summary>
		/// One set per ID, so adding the same delegate twice under one ID stores it once.
		/// </summary>
		private readonly Dictionary<uint, HashSet<StreamUpdateCallback>> _storage = new Dictionary<uint, HashSet<StreamUpdateCallback>>();

		public void AddStreamCallback(uint updateID, StreamUpdateCallback callback) {
			if (_mutationLock) {
				throw new Exception("AddStreamCallback was called while the dispatcher was invoking callbacks. This could lead to an infinite loop; add stream callbacks during a read or write.");
			}

			if (_storage.TryGetValue(updateID, out HashSet<StreamUpdateCallback> hashSet)) {
				hashSet.Add(callback);
			} else {
				_storage.Add(updateID, new HashSet<StreamUpdateCallback> {callback});
			}
		}

		/// <summary>
		/// Removes the callback from the set of every ID; sets left empty stay in the dictionary.
		/// </summary>
		public void RemoveStreamCallback(StreamUpdateCallback callback) {
			foreach (var pair in _storage) {
				pair.Value.Remove(callback);
			}
		}

		public void InvokeCallbacksForUpdateID(uint updateID) {
			if (_storage.TryGetValue(updateID, out HashSet<StreamUpdateCallback> callbacks)) {
				_mutationLock = true;
				// A copy is walked, so a callback may remove itself or another; a removed one is not called.
				foreach (var callback in new List<StreamUpdateCallback>(callbacks)) {
					if (callbacks.Contains(callback)) SafeInvoke(callback, updateID);
				}

				callbacks.Clear();
				_mutationLock = false;
			}
		}

		private void SafeInvoke(StreamUpdateCallback handler, uint updateID) {
			try {
				handler?.Invoke(updateID);
			} catch (Exception ex) {
				UnityEngine.Debug.LogError($"Caught an exception while invoking a stream callback: {handler}");
				UnityEngine.Debug.LogException(ex);
			}
		}
	}
}
