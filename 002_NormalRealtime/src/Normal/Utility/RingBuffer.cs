using System;

namespace Normal.Utility
{
    /// <summary>
    /// Fixed-capacity queue that overwrites its oldest item when full. Index 0 is the front (the
    /// newest item) and index count - 1 the back (the oldest).
    /// </summary>
    public class RingBuffer<T>
    {
        private readonly T[] _items;
        // Slot of the newest item.
        private int _head = -1;

        public RingBuffer(int capacity)
        {
            _items = new T[capacity];
        }

        public int count { get; private set; }
        public bool isEmpty => count == 0;

        public T front => this[0];
        public T back => this[count - 1];

        /// <summary>
        /// The item that the next Enqueue overwrites, or the default value while the buffer is not full.
        /// </summary>
        public T next => count == _items.Length ? back : default;

        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= count)
                {
                    throw new IndexOutOfRangeException();
                }
                return _items[(_head - index + _items.Length) % _items.Length];
            }
        }

        public void Enqueue(T item)
        {
            _head = (_head + 1) % _items.Length;
            _items[_head] = item;
            if (count < _items.Length)
            {
                count++;
            }
        }

        public void Clear()
        {
            Array.Clear(_items, 0, _items.Length);
            _head = -1;
            count = 0;
        }
    }
}
