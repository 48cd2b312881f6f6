/*
 * Holds a mutex for the life of a using block: the constructor blocks until the mutex is owned,
 * and Dispose releases it.
 */
using System;
using System.Threading;

namespace Evlavia.Threading
{
    public class GrabbedMutex : IDisposable
    {
        private Mutex _ourMutex = null;
        private Mutex _useMutex = null;

        public GrabbedMutex(Mutex mutex)
        {
            _useMutex = mutex;
            Grab(_useMutex);
        }

        /// <summary>
        /// This overload opens or creates the named system-wide mutex itself and so also disposes
        /// it. The other overload leaves the caller's mutex open.
        /// </summary>
        public GrabbedMutex(string mutexName)
        {
            _ourMutex = new Mutex(false, mutexName);
            _useMutex = _ourMutex;
            Grab(_useMutex);
        }

        /// <summary>
        /// A mutex whose last holder ended without releasing it is still owned once the wait
        /// reports it abandoned, so that counts as grabbed and is released by Dispose.
        /// </summary>
        private static void Grab(Mutex mutex)
        {
            try
            {
                mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }
        }

        #region IDisposable Members, Destructor
        ~GrabbedMutex()
        {
            // The finalizer's thread never owns the mutex, so the release in Dispose fails here;
            // the system gives the mutex up when the thread that grabbed it ends.
            try
            {
                Dispose();
            }
            catch (ApplicationException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            if (_useMutex != null)
            {
                _useMutex.ReleaseMutex();
                _useMutex = null;
            }

            if (_ourMutex != null)
            {
                _ourMutex.Dispose();
                _ourMutex = null;
            }
        }

        #endregion
    }
}
