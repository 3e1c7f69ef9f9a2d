/*
 * Wraps a List<T> so that each call runs while holding syncRoot through Locker. Only single calls
 * are covered: a sequence such as reading Count and then indexing can be split by another thread.
 * For example, Count may return 3, another thread then removes an item, and this[2] throws
 * ArgumentOutOfRangeException.
 */
using System.Collections;
using System.Collections.Generic;

namespace ValteMex.NetPath.Shared.Util
{
    /// <summary>
    /// A list whose every call takes one lock; enumeration walks a copy taken under that lock.
    /// </summary>
    public class ThreadSafeList<T> : IList<T>
    {
        private readonly List<T> items = new List<T>();
        private readonly object syncRoot = new object();

        public T this[int index]
        {
            get { using (new Locker(syncRoot)) return items[index]; }
            set { using (new Locker(syncRoot)) items[index] = value; }
        }

        public int Count { get { using (new Locker(syncRoot)) return items.Count; } }

        public bool IsReadOnly => false;

        public void Add(T item) { using (new Locker(syncRoot)) items.Add(item); }

        /// <summary>
        /// The source is enumerated while the lock is held, so other callers see either none of the
        /// range or all of it, and they wait until it is all added.
        /// </summary>
        public void AddRange(IEnumerable<T> collection) { using (new Locker(syncRoot)) items.AddRange(collection); }

        public void Clear() { using (new Locker(syncRoot)) items.Clear(); }

        public bool Contains(T item) { using (new Locker(syncRoot)) return items.Contains(item); }

        public void CopyTo(T[] array, int arrayIndex) { using (new Locker(syncRoot)) items.CopyTo(array, arrayIndex); }

        public int IndexOf(T item) { using (new Locker(syncRoot)) return items.IndexOf(item); }

        public void Insert(int index, T item) { using (new Locker(syncRoot)) items.Insert(index, item); }

        public bool Remove(T item) { using (new Locker(syncRoot)) return items.Remove(item); }

        public void RemoveAt(int index) { using (new Locker(syncRoot)) items.RemoveAt(index); }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> copy;
            // Enumeration walks this snapshot, so additions or removals during a foreach never
            // invalidate it, but they are also not seen. Each enumeration copies the whole list.
            using (new Locker(syncRoot)) copy = new List<T>(items);
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
