/*
 * Takes one slot of a SemaphoreSlim for the life of a using block, blocking in the constructor
 * until a slot is free.
 */
using System;
using System.Threading;

namespace Evlavia.Threading
{
    public class GrabbedSemaphoreSlim : IDisposable
    {
        private SemaphoreSlim _semaphore = null;

        public GrabbedSemaphoreSlim(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
            _semaphore.Wait();
        }

        #region IDisposable Members, Destructor
        ~GrabbedSemaphoreSlim()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_semaphore != null)
            {
                _semaphore.Release();
                // Clearing the field makes a second Dispose, or the finalizer after it, release
                // nothing more.
                _semaphore = null;
            }
        }

        #endregion
    }
}
