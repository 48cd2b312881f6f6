/*
 * Gives readers lock-free access by never changing the dictionary they read. Every write copies
 * the current dictionary under a writer lock, changes the copy and then swaps the volatile
 * reference. A reader sees either the whole old or the whole new dictionary, and serialised writes
 * lose nothing. Each write costs a full copy.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evlavia.Threading
{
    public class LockProofDictionary<TKey, TValue>
    {
        private volatile Dictionary<TKey, TValue> _dictionary = null;
        private readonly object _lock = new object();

        public LockProofDictionary()
        {
            _dictionary = new Dictionary<TKey, TValue>();
        }

        /// <summary>
        /// The source is copied, so later changes to it are not seen here.
        /// </summary>
        public LockProofDictionary(Dictionary<TKey, TValue> copy)
        {
            _dictionary = new Dictionary<TKey, TValue>(copy);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _dictionary.TryGetValue(key, out value);
        }

        public void Add(TKey key, TValue value)
        {
            lock (_lock)
            {
                Dictionary<TKey, TValue> clone = GetClone();
                // Indexer assignment makes Add overwrite an existing key rather than throw.
                clone[key] = value;
                _dictionary = clone;
            }
        }

        public void Add(Dictionary<TKey, TValue> values)
        {
            lock (_lock)
            {
                Dictionary<TKey, TValue> clone = GetClone();
                foreach (KeyValuePair<TKey, TValue> kvp in values)
                {
                    clone[kvp.Key] = kvp.Value;
                }
                _dictionary = clone;
            }
        }

        public bool Remove(TKey key)
        {
            // An absent key returns false without copying. The removal on the copy under the lock
            // decides the result returned.
            if (!_dictionary.ContainsKey(key))
                return false;
            lock (_lock)
            {
                Dictionary<TKey, TValue> clone = GetClone();
                bool result = clone.Remove(key);
                _dictionary = clone;
                return result;
            }
        }

        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }

        public TValue this[TKey key]
        {
            get
            {
                return _dictionary[key];
            }
            set
            {
                Add(key, value);
            }
        }

        public Dictionary<TKey, TValue> GetClone()
        {
            return new Dictionary<TKey, TValue>(_dictionary);
        }

        public List<TKey> Keys()
        {
            return _dictionary.Keys.ToList<TKey>();
        }
    }
}
