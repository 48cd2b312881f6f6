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
            _useMutex.WaitOne();
        }

        /// <summary>
        /// This overload opens or creates the named system-wide mutex itself and so also disposes
        /// it. The other overload leaves the caller's mutex open.
        /// </summary>
        public GrabbedMutex(string mutexName)
        {
            _ourMutex = new Mutex(false, mutexName);
            _useMutex = _ourMutex;
            _useMutex.WaitOne();
        }

        #region IDisposable Members, Destructor
        ~GrabbedMutex()
        {
            Dispose();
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
