/*
 * Keeps items in one FIFO queue per byte priority, held in a SortedDictionary so its last key is
 * the highest, and caches that highest queue for fast Enqueue and Dequeue. When the cached queue
 * runs dry, GetHighestQueue moves empty queues into a spare pool for reuse and selects the next
 * highest. It has no locking of its own; CParallelWorkQueue calls it only while holding its lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evlavia.Threading.ParallelWork
{
    public class CPriorityQueue<T>
    {
        private SortedDictionary<byte, Queue<T>> _priorities = new SortedDictionary<byte,Queue<T>>();
        private volatile byte _highestPriority = 0;
        private volatile Queue<T> _highestQueue = null; 
        private Queue<Queue<T>> _spareQueues = new Queue<Queue<T>>();

        public void Enqueue(T item, byte priority = 0)
        {
            // This is the fast path for an item at the cached highest priority.
            if (priority == _highestPriority && _highestQueue != null)
            {
                _highestQueue.Enqueue(item);
                return;
            }
            Queue<T> q;
            if(_priorities.TryGetValue(priority, out q))
            {
                q.Enqueue(item);
                return;
            }
            if (_spareQueues.Count == 0) q = new Queue<T>(); else q = _spareQueues.Dequeue();
            _priorities.Add(priority, q);
            q.Enqueue(item);
            // A higher byte means a higher priority: enqueueing at 5 while the cache is at 0 makes
            // queue 5 the cache, so its items dequeue first.
            if(priority > _highestPriority || _highestQueue == null)
            {
                _highestPriority = priority;
                _highestQueue = q;
            }
        }

        public T Dequeue()
        {
            // An unset or emptied cache forces a rescan.
            if (_highestQueue == null || _highestQueue.Count == 0)
            {
                _highestQueue = GetHighestQueue();
                if (_highestQueue == null)
                {
                    throw new Exception("Queue empty.");
                }
            }
            return _highestQueue.Dequeue();
        }

        public bool IsEmpty
        {
            get { return GetIsEmpty(); }
        }
        /// <summary>
        /// This also refreshes the cache, so reading IsEmpty can change state.
        /// </summary>
        private bool GetIsEmpty()
        {
            if (_highestQueue == null || _highestQueue.Count == 0)
            {
                _highestQueue = GetHighestQueue();
                if (_highestQueue == null)
                {
                    return true;
                }
            }
            return false;
        }
        private Queue<T> GetHighestQueue()
        {
            while(_priorities.Count > 0)
            {
                // Walks down from the highest key: with keys 0 and 5 and queue 5 empty, queue 5
                // goes to the spares and is removed, then queue 0 is returned if it holds items.
                _highestPriority = _priorities.Keys.Last();
                var q = _priorities[_highestPriority];
                if (q.Count > 0) return q;
                _spareQueues.Enqueue(q);
                _priorities.Remove(_highestPriority);
            }
            _highestPriority = 0;
            return null;
        }
    }
}
