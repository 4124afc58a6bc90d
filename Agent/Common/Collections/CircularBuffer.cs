using System.Collections;
using System.Collections.Generic;

namespace Agent.Common.Collections
{
    /// <summary>
    /// Keeps the most recent items up to a fixed capacity; adding to a full buffer drops the
    /// oldest item. Enumeration runs from oldest to newest over a copy.
    /// </summary>
    public class CircularBuffer<T> : IEnumerable<T>
    {
        private readonly Queue<T> _items;
        private readonly uint _capacity;

        public CircularBuffer(uint capacity)
        {
            _capacity = capacity;
            _items = new Queue<T>((int)capacity);
        }

        public void Add(T item)
        {
            lock (_items)
            {
                if (_capacity == 0)
                    return;

                if (_items.Count >= _capacity)
                    _items.Dequeue();

                _items.Enqueue(item);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (_items)
            {
                return new List<T>(_items).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
