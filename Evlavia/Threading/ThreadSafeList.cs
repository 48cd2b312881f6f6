/*
 * Wraps a list that only grows, locking it for each count, add and read. Count and the indexer
 * lock separately, but since nothing is removed, an index below a count read earlier stays valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evlavia.Diagnostics;

namespace Evlavia.Threading
{
    public class ThreadSafeList<T>
    {
        private List<T> _list = new List<T>();

        public int Count
        {
            get
            {
                return GetCount();
            }
        }

        private int GetCount()
        {
            lock (_list)
                return _list.Count;
        }

        public void Add(T item)
        {
            lock (_list)
                _list.Add(item);
        }

        public T this[int index]
        {
            get
            {
                lock (_list)
                    return _list[index];
            }
        }
    }
}
