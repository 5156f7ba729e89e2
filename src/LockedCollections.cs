namespace Ixrodor
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Operations on a collection made under the lock of the collection itself (or of a given object).
    /// </summary>
    public static class LockedCollections
    {
        public static T[] ToArrayLocked<T>(this ICollection<T> collection)
        {
            lock (collection)
                return collection.ToArray();
        }

        public static T[] ToArrayLockedWith<T>(this IEnumerable<T> source, object lockObject)
        {
            lock (lockObject)
                return source.ToArray();
        }

        /// <summary>
        /// Empties the collection and returns what it held.
        /// </summary>
        public static T[] FlushLocked<T>(this ICollection<T> collection)
        {
            lock (collection)
            {
                var items = collection.ToArray();
                collection.Clear();
                return items;
            }
        }

        public static bool RemoveLocked<T>(this ICollection<T> collection, T item)
        {
            lock (collection)
                return collection.Remove(item);
        }
    }
}
