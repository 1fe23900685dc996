// Stand-in for the maker's CoreUtil library (not available): the buffer and stream pools the
// message system calls.
using System.Collections.Generic;
using System.IO;

namespace CoreUtil.ShardPools
{
    /// <summary>
    /// Hands out arrays of exactly the pool's buffer size. Releasing an array the pool already holds does nothing.
    /// </summary>
    public class ByteBufferPool
    {
        private readonly List<byte[]> free = new List<byte[]>();

        private readonly int bufferSize;

        public ByteBufferPool(string name, int bufferSize, int initialCount, int growCount)
        {
            this.bufferSize = bufferSize;
        }

        public byte[] AcquireBuffer()
        {
            lock (free)
            {
                if (free.Count == 0)
                {
                    return new byte[bufferSize];
                }
                byte[] buffer = free[free.Count - 1];
                free.RemoveAt(free.Count - 1);
                return buffer;
            }
        }

        public void ReleaseBuffer(byte[] buffer)
        {
            lock (free)
            {
                if (!free.Contains(buffer))
                {
                    free.Add(buffer);
                }
            }
        }

        public void Free()
        {
            lock (free)
            {
                free.Clear();
            }
        }
    }

    public class MemoryStreamPool
    {
        private readonly Stack<MemoryStream> free = new Stack<MemoryStream>();
        private readonly int capacity;

        public MemoryStreamPool(string name, int capacity, int initialCount, int growCount)
        {
            this.capacity = capacity;
        }

        /// <summary>
        /// The stream grows as needed and its GetBuffer works.
        /// </summary>
        public MemoryStream AcquireStream()
        {
            lock (free)
            {
                return free.Count > 0 ? free.Pop() : new MemoryStream(capacity);
            }
        }

        public void ReleaseStream(MemoryStream stream)
        {
            lock (free)
            {
                free.Push(stream);
            }
        }

        public void Free()
        {
            lock (free)
            {
                free.Clear();
            }
        }
    }
}
