/*
 * Flagged returns true once a full period has passed since construction, Reset or the last true.
 * For example, with every set to one minute, a poll at 70 s returns true and the next true comes
 * from 130 s.
 */
using System;

namespace Evlavia.Threading
{
    public class FlagEvery
    {
        private TimeSpan _every;
        private DateTime _flagAt;

        public FlagEvery(TimeSpan every)
        {
            _every = every;
            Reset();
        }

        public bool Flagged()
        {
            if (DateTime.Now < _flagAt)
            {
                return false;
            }
            _flagAt = DateTime.Now + _every;
            return true;
        }

        public void Reset()
        {
            _flagAt = DateTime.Now + _every;
        }
    }
}
