using System;
using Normal.Utility;
using UnityEngine;

namespace Normal.Realtime {
    /// <summary>
    /// Holds up to 10 snapshots in strictly increasing time order, newest at the front. Adding more
    /// evicts the oldest.
    /// </summary>
    public class Timeline<T> where T : struct {
        private const int BUFFER_SIZE = 10;

        private readonly TimelineInterpolator<T> _interpolator;
        private readonly TimelineExtrapolator<T> _extrapolator;
        
        private double _newestTime;
        private double _oldestTime;

        // Default Interpolator in case the constructor without the interpolator is used.
        private static T DefaultInterpolator(TimelineEntry<T> a, TimelineEntry<T> b, float t) => a.value;

        // Default Extrapolator in case the constructor without the extrapolator is used.
        private static T DefaultExtrapolator(TimelineEntry<T> frame, double time) => frame.value;

        public Timeline() {
            _interpolator = DefaultInterpolator;
            _extrapolator = DefaultExtrapolator;
        }

        public Timeline(TimelineInterpolator<T> interpolator) {
            _interpolator = interpolator;
            _extrapolator = DefaultExtrapolator;
        }

        public Timeline(TimelineInterpolator<T> interpolator, TimelineExtrapolator<T> extrapolator) {
            _interpolator = interpolator;
            _extrapolator = extrapolator;
        }

        private readonly RingBuffer<TimelineEntry<T>> _buffer = new RingBuffer<TimelineEntry<T>>(BUFFER_SIZE);

        /// <summary>
        /// Most getters throw when the timeline is empty, so callers check this first.
        /// </summary>
        public bool isEmpty => _buffer.isEmpty;
        public bool isNotEmpty => !_buffer.isEmpty; 
        
        public void Clear() {
            _buffer.Clear();
        }

        private void ThrowIfEmpty() {
            if (_buffer.isEmpty) {
                throw new InvalidOperationException("The timeline is empty.");
            }
        }

        public bool IsTimeInsideTimeline(double time) {
            return !IsTimeBehindTimeline(time) && !IsTimeAheadTimeline(time);
        }

        /// <summary>
        /// An empty timeline counts as both ahead and behind, so any time may be added as the first
        /// entry.
        /// </summary>
        public bool IsTimeAheadTimeline(double time) {
            return _buffer.isEmpty || time > _newestTime;
        }

        public bool IsTimeBehindTimeline(double time) {
            return _buffer.isEmpty || time < _oldestTime;
        }
        
        /// <summary>
        /// Retrieves the time of the newest snapshot in the timeline.
        /// </summary>
        public double GetNewestTime() {
            ThrowIfEmpty();
            return _newestTime;
        }

        /// <summary>
        /// Retrieves the value of the newest snapshot in the timeline.
        /// </summary>
        public T GetNewestValue() {
            ThrowIfEmpty();
            // front is the newest entry and back is the oldest.
            return _buffer.front.value;
        }

        /// <summary>
        /// Retrieves the value of the snapshot at the given index in the timeline.
        /// </summary>
        /// <param name="index">The index of the value to retrieve. Indices start at 0 (front of the timeline)</param>
        public T GetValueAtIndex(int index) {
            ThrowIfEmpty();
            return _buffer[index].value;
        }
        
        /// <summary>
        /// Retrieves the time of the oldest snapshot in the timeline.
        /// </summary>
        public double GetOldestTime() {
            ThrowIfEmpty();
            return _oldestTime;
        }

        /// <summary>
        /// Retrieves the value of the oldest snapshot in the timeline.
        /// </summary>
        public T GetOldestValue() {
            ThrowIfEmpty();
            return _buffer.back.value;
        }

        /// <summary>
        /// Adds a snapshot to the timeline.
        /// </summary>
        /// <param name="time">Time of the snapshot. Must be higher than the latest value in the timeline.</param>
        /// <param name="value">Value of the snapshot.</param>
        public void Add(double time, T value) {
            // Equal times are rejected as well, which keeps the interpolation divisor non-zero.
            if (!_buffer.isEmpty && time <= _newestTime) {
                throw new InvalidOperationException("Transform snapshots must be inserted in time order.");
            }
            
            // Reuses the entry that is about to be overwritten when the buffer is full, so a full
            // timeline allocates nothing new.
            var entry = _buffer.next ?? new TimelineEntry<T>();
            entry.time = time;
            entry.value = value;

            if (_buffer.count > 0) {
                // Link this entry with the current front of the buffer if it isn't empty
                var prevEntry = _buffer.front;
                entry.prev = prevEntry;
                prevEntry.next = entry;
            }
            
            _buffer.Enqueue(entry);

            var stalestEntry = _buffer.back;
            
            // Remove the link between the stale entry from the new entry as it could prevent garbage collection.
            stalestEntry.prev = null;

            _newestTime = time;
            // Cached so range checks do not need to walk the buffer.
            _oldestTime = stalestEntry.time;
        }

        /// <summary>
        /// Interpolates or extrapolates the value of the timeline at a given time.
        /// </summary>
        /// <remarks>
        /// The timeline must contain at least one snapshot, otherwise an InvalidOperationException is thrown.
        /// </remarks>
        /// <param name="time">Time of the value to retrieve (interpolate or extrapolate).</param>
        public T Get(double time) {
            ThrowIfEmpty();
            
            // Times at or past the newest snapshot are handed to the extrapolator.
            if (time >= _newestTime) {
                // Extrapolate if it's beyond latest frame in the buffer.
                return _extrapolator(_buffer.front, time);
            }

            if (time <= _oldestTime) {
                // Early out if snapshot is too old for the buffer (don't extrapolate).
                return _buffer.back.value;
            }

            // Interpolate...
            for (int i = 0; i < _buffer.count - 1; ++i) {
                TimelineEntry<T> newer = _buffer[i];
                TimelineEntry<T> older = _buffer[i+1];

                if (newer.time >= time && time >= older.time) {
                    // Note: the order of param and '1.0 - param' is important here.
                    // This ensures that during standing still the first snapshot is always returned.
                    // Otherwise Lerp(A, B, 1-t) * x would be != Lerp(B, A, t) * x
                    float t = (float)(time - older.time) / (float)(newer.time - older.time);

                    return _interpolator(older, newer, t);
                }
            }
            
            throw new Exception("Unable to find valid snapshots.");
        }
    }
}
