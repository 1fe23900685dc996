// Stand-in for the maker's CoreUtil library (not available): the thread-safe collections the
// message system calls, and nothing more.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace CoreUtil
{
    public class ThreadSafeQueue<T>
    {
        private readonly ConcurrentQueue<T> queue = new ConcurrentQueue<T>();

        public void Enqueue(T item)
        {
            queue.Enqueue(item);
        }

        public bool TryDequeue(out T item)
        {
            return queue.TryDequeue(out item);
        }
    }

    /// <summary>
    /// Callers may take the read lock and then enumerate or call back in, so the lock is recursive.
    /// </summary>
    public class ThreadSafeCollection
    {
        protected readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public void EnterReadLock()
        {
            Lock.EnterReadLock();
        }

        public void ExitReadLock()
        {
            Lock.ExitReadLock();
        }

        protected void Read(System.Action action)
        {
            Lock.EnterReadLock();
            try { action(); }
            finally { Lock.ExitReadLock(); }
        }

        protected void Write(System.Action action)
        {
            Lock.EnterWriteLock();
            try { action(); }
            finally { Lock.ExitWriteLock(); }
        }
    }

    public class ThreadSafeList<T> : ThreadSafeCollection
    {
        private readonly List<T> list = new List<T>();

        /// <summary>
        /// The list itself, for callers that hold the read lock.
        /// </summary>
        public List<T> GetInternalList()
        {
            return list;
        }

        public void AddRange(IEnumerable<T> items)
        {
            Write(() => list.AddRange(items));
        }

        public void CopyTo(out List<T> copy)
        {
            List<T> result = null;
            Read(() => result = new List<T>(list));
            copy = result;
        }
    }

    /// <summary>
    /// Enumerates a snapshot, so handlers may change the dictionary while it is being walked.
    /// </summary>
    public class ThreadSafeDictionary<TKey, TValue> : ThreadSafeCollection, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();

        public bool AddIfNotExist(TKey key, TValue value)
        {
            bool added = false;
            Write(() => added = dictionary.TryAdd(key, value));
            return added;
        }

        public bool RemoveIfExist(TKey key)
        {
            bool removed = false;
            Write(() => removed = dictionary.Remove(key));
            return removed;
        }

        public bool ContainsKey(TKey key)
        {
            bool found = false;
            Read(() => found = dictionary.ContainsKey(key));
            return found;
        }

        public bool TryGet(TKey key, out TValue value)
        {
            TValue result = default;
            bool found = false;
            Read(() => found = dictionary.TryGetValue(key, out result));
            value = result;
            return found;
        }

        public void Clear()
        {
            Write(() => dictionary.Clear());
        }

        public void ForEach(System.Action<KeyValuePair<TKey, TValue>> action)
        {
            foreach (var pair in this)
            {
                action(pair);
            }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            List<KeyValuePair<TKey, TValue>> snapshot = null;
            Read(() => snapshot = new List<KeyValuePair<TKey, TValue>>(dictionary));
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
