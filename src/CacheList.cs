namespace Ixrodor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Keeps the newest entry of each item, up to a capacity past which the oldest go.
    /// </summary>
    public class CacheList<T> : DisposableImpl
    {
        readonly int capacity;
        readonly string name;
        readonly Dictionary<T, KeyValuePair<T, DateTime>> entries = new Dictionary<T, KeyValuePair<T, DateTime>>();

        public CacheList(int capacity, string name)
        {
            this.capacity = capacity;
            this.name = name;
        }

        public override string ToString()
        {
            return this.name;
        }

        /// <summary>
        /// Adds the item, or replaces its entry when this one is newer; false when the cache
        /// keeps what it had.
        /// </summary>
        public bool Add(T item, DateTime time)
        {
            lock (this.entries)
            {
                KeyValuePair<T, DateTime> entry;
                if (this.entries.TryGetValue(item, out entry) && entry.Value >= time)
                    return false;

                this.entries[item] = new KeyValuePair<T, DateTime>(item, time);
                if (this.entries.Count <= this.capacity)
                    return true;

                var oldest = this.entries.Values.OrderBy(e => e.Value).First().Key;
                this.entries.Remove(oldest);
                return !oldest.Equals(item);
            }
        }

        /// <summary>
        /// The items, newest first.
        /// </summary>
        public T[] ToArray()
        {
            lock (this.entries)
                return this.entries.Values.OrderByDescending(e => e.Value).Select(e => e.Key).ToArray();
        }

        protected override void DisposeImpl()
        {
            lock (this.entries)
                this.entries.Clear();
        }
    }
}
