/*
 * Caches values under keys, each with its own expiry, and drops them lazily. A sorted side index
 * maps each expiry time to the keys due then, so RemoveExpired can stop at the first time still in
 * the future instead of scanning every entry. Item purges an expired entry when read and returns
 * null for it. Entries renewed since indexing are indexed again under their new time when their
 * old slot is swept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evlavia.Diagnostics;

namespace Evlavia.Threading
{
    public class ExpiringDictionary<TKey, TValue>
    {
        private Dictionary<TKey, Expiring<TValue>> _dictionary = new Dictionary<TKey, Expiring<TValue>>();
        private SortedList<DateTime, List<TKey>> _expiresHint = new SortedList<DateTime, List<TKey>>();

        /// <summary>
        /// Dictionary.Add throws on a duplicate key before the hint is written, so the index gains
        /// no key that was not stored.
        /// </summary>
        public void Add(TKey key, Expiring<TValue> value)
        {
            lock (_dictionary)
                _dictionary.Add(key, value);

            AddExpiresHint(key, value.ExpiresOn);
        }

        public void Add(TKey key, TValue value, TimeSpan expiresAfter)
        {
            Add(key, new Expiring<TValue>(value, expiresAfter));
        }

        /// <summary>
        /// Keys sharing one expiry time share one list.
        /// </summary>
        private void AddExpiresHint(TKey key, DateTime expiresOn)
        {
            lock (_expiresHint)
            {
                List<TKey> list;
                if (_expiresHint.ContainsKey(expiresOn))
                {
                    list = _expiresHint[expiresOn];
                }
                else
                {
                    list = new List<TKey>();
                    _expiresHint.Add(expiresOn, list);
                }
                list.Add(key);
            }
        }

        /// <summary>
        /// Drops the key from its time slot and removes the slot once it is empty, so empty slots
        /// do not linger in the sorted index.
        /// </summary>
        private void RemoveExpiresHint(TKey key, DateTime expiredOn)
        {
            lock (_expiresHint)
            {
                if (_expiresHint.ContainsKey(expiredOn))
                {
                    List<TKey> list = _expiresHint[expiredOn];
                    if (list.Contains(key))
                    {
                        list.Remove(key);
                        if (list.Count == 0)
                        {
                            _expiresHint.Remove(expiredOn);
                        }
                    }
                }
            }
        }

        public Expiring<TValue> Item(TKey key)
        {
            lock (_dictionary)
            {
                if (!_dictionary.ContainsKey(key))
                    return null;

                Expiring<TValue> e = _dictionary[key];
                if (!e.HasExpired)
                    return e;

                _dictionary.Remove(key);
                // Locks are taken dictionary first, then index, the same order RemoveExpired uses,
                // so the two cannot deadlock on each other.
                RemoveExpiresHint(key, e.ExpiresOn);
                return null;
            }
        }

        /// <summary>
        /// Unlike Item, this also reports an expired entry that has not been purged yet.
        /// </summary>
        public bool ContainsKey(TKey key)
        {
            lock (_dictionary)
                return _dictionary.ContainsKey(key);
        }

        public void RemoveExpired()
        {
            // A quick check under the index lock alone returns early when nothing is due, without
            // blocking dictionary readers.
            lock (_expiresHint)
            {
                if (_expiresHint.Count == 0)
                    return;

                if (_expiresHint.Keys[0] > DateTime.Now)
                    return;
            }

            lock (_dictionary)
            {
                lock (_expiresHint)
                {
                    while (_expiresHint.Count > 0)
                    {
                        DateTime d = _expiresHint.Keys[0];
                        // Slots are in ascending time order, so the first future slot ends the
                        // sweep.
                        if (d > DateTime.Now)
                            return;

                        List<TKey> l = _expiresHint[d];
                        foreach (TKey k in l)
                        {
                            if (_dictionary.ContainsKey(k))
                            {
                                Expiring<TValue> e = _dictionary[k];
                                if (e.HasExpired)
                                {
                                    _dictionary.Remove(k);
                                }
                                else
                                {
                                    // An entry renewed since it was indexed is still alive, so it
                                    // is indexed under its current expiry before the old slot is
                                    // dropped.
                                    AddExpiresHint(k, e.ExpiresOn);
                                }
                            }
                        }
                        _expiresHint.Remove(d);
                    }
                }
            }
        }
    }
}
