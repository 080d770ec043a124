namespace Normal.Realtime {
    /// <summary>
    /// Entries are linked to the next newer and next older entry, and they are reused by the ring
    /// buffer when it wraps.
    /// </summary>
    public class TimelineEntry<T> where T : struct {
        /// <summary>
        /// Points to the next older entry. It is cleared on the oldest entry so that evicted
        /// entries are not kept reachable.
        /// </summary>
        public TimelineEntry<T> prev { get; internal set; }
        public TimelineEntry<T> next { get; internal set; }
        
        public double time;
        public T value;
        
        /// <summary>
        /// Constructs a timeline entry with 0.0 as time and the default value.
        /// </summary>
        public TimelineEntry() {
            time = 0.0;
            value = default(T);
        }

        /// <summary>
        /// Constructs a timeline entry.
        /// </summary>
        /// <param name="time">Time of the entry.</param>
        /// <param name="value">Value of the entry.</param>
        public TimelineEntry(double time, T value) {
            this.time = time;
            this.value = value;
        }
    }
}
