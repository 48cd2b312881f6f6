/*
 * Pairs a fixed value with an expiry time measured against local DateTime.Now. Renew can move the
 * expiry either way, and HasExpired is recomputed on every read.
 */
using System;

namespace Evlavia.Threading
{
    public class Expiring<T>
    {
        private T _value;
        private DateTime _expiresOn;

        public Expiring(T value, DateTime expiresOn)
        {
            _value = value;
            _expiresOn = expiresOn;
        }

        public Expiring(T value, TimeSpan expiresAfter)
            : this(value, DateTime.Now.Add(expiresAfter))
        {
        }

        public T Value
        {
            get { return _value; }
        }

        public bool HasExpired
        {
            get { return GetHasExpired(); }
        }

        public DateTime ExpiresOn
        {
            get { return _expiresOn; }
        }

        private bool GetHasExpired()
        {
            // The boundary counts as expired: created at 10:00 with five minutes, it reports
            // expired from exactly 10:05.
            return (DateTime.Now >= _expiresOn);
        }

        public void Renew(DateTime expiresOn)
        {
            _expiresOn = expiresOn;
        }

        public void Renew(TimeSpan expiresAfter)
        {
            Renew(DateTime.Now.Add(expiresAfter));
        }
    }
}
