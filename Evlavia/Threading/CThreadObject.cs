/*
 * Runs subclass work on its own named thread, keeps a static registry of threads in flight, and
 * can make the work exclusive across the whole system through a named mutex. The caller creates a
 * subclass and calls Start, or has the constructor start it. ThreadExecute then takes the mutex if
 * asked, runs Execute, always calls ThreadCompleted, and finally sets the finished flags and
 * leaves the registry. Exceptions are logged and stored rather than thrown, except those the
 * static helpers judge to be aborts, interrupts or other ignorable ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Evlavia.Diagnostics;

namespace Evlavia.Threading
{
    public abstract class CThreadObject
    {
        /// <summary>
        /// None runs Execute directly. Wait blocks on a system-wide mutex named after the thread
        /// before running. TryFail waits at most one second for it and, if another holder keeps it,
        /// skips Execute and still finishes normally.
        /// </summary>
        public enum MutexBehaviour
        {
            None,
            Wait,
            TryFail
        }

        /// <summary>
        /// Shared by every instance and locked on itself. A thread is added in Start just before it
        /// begins and removed at the end of ThreadExecute, so GetNamedThreads lists only threads in
        /// flight.
        /// </summary>
        private static List<CThreadObject> m_runningThreads = new List<CThreadObject>();

        private MutexBehaviour _mutexBehaviour = MutexBehaviour.None;
        private object m_lock = new object();
        /// <summary>
        /// Null until Execute or ThreadCompleted throws. It holds the message, stack trace and
        /// thread name, and the first failure stored is kept.
        /// </summary>
        private string m_exception = null;
        private bool m_isRunning = false;
        private bool m_hasFinished = false;
        private Thread m_thread = null;
        private string m_threadName = null;

        /// <summary>
        /// The thread is created here but started only when startStraightAway is true. In that case
        /// Execute can begin on the new thread before the subclass constructor body has run.
        /// </summary>
        protected CThreadObject(string name, bool startStraightAway = false, ThreadPriority withPriority = ThreadPriority.BelowNormal, MutexBehaviour mutexBehaviour = MutexBehaviour.None)
        {
            m_threadName = name;
            m_isRunning = false;
            m_hasFinished = false;
            _mutexBehaviour = mutexBehaviour;
            m_thread = new Thread(ThreadExecute);
            m_thread.Name = m_threadName;
            m_thread.Priority = withPriority;
            
            if (startStraightAway)
                Start();
        }

        public void Start()
        {
            lock (m_runningThreads)
                m_runningThreads.Add(this);

            m_thread.Start();
        }

        public static string GetNamedThreads()
        {
            StringBuilder sb = new StringBuilder();
            lock (m_runningThreads)
            {
                // Names are joined with a comma and a space, so threads A and B give "A, B", and
                // an empty registry gives an empty string.
                for (int t = 0; t < m_runningThreads.Count; t++)
                {
                    if (t > 0)
                        sb.Append(", ");
                    sb.Append(m_runningThreads[t].Name);
                }
            }
            return sb.ToString();
        }

        private ThreadPriority Priority
        {
            get { return m_thread.Priority; }
            set { m_thread.Priority = value; }
        }

        public bool IsRunning()
        {
            lock (m_lock)
                return m_isRunning;
        }

        public string Name
        {
            get { return m_threadName; }
        }

        public bool HasCompleted()
        {
            lock (m_lock)
                return m_hasFinished;
        }

        protected Thread ThreadObject
        {
            get { return m_thread; }
        }

        protected bool HasErrored
        {
            get { return m_exception != null; }
        }

        /// <summary>
        /// Blocks until ThreadExecute returns, ThreadCompleted included; called before Start,
        /// Thread.Join throws.
        /// </summary>
        public void WaitUntilCompleted()
        {
            m_thread.Join();
        }

        private void ThreadExecute()
        {
            lock (m_lock)
                m_isRunning = true;
            try
            {
                switch(_mutexBehaviour)
                {
                    case MutexBehaviour.Wait:
                        {
                            using (new GrabbedMutex(m_threadName))
                                Execute();
                            break;
                        }
                    case MutexBehaviour.TryFail:
                        {
                            // The mutex is created without initial ownership. WaitOne waits at
                            // most one second, and when it returns false Execute is skipped and the
                            // thread goes on to ThreadCompleted as usual. A mutex abandoned by a
                            // holder that ended is owned all the same. The one hold WaitOne takes
                            // is released after Execute.
                            using (Mutex mutex = new Mutex(false, m_threadName))
                            {
                                bool owned;
                                try
                                {
                                    owned = mutex.WaitOne(TimingConstants.Seconds.One.InMilliseconds, false);
                                }
                                catch (AbandonedMutexException)
                                {
                                    owned = true;
                                }
                                if (owned)
                                {
                                    try
                                    {
                                        Execute();
                                    }
                                    finally
                                    {
                                        mutex.ReleaseMutex();
                                    }
                                }
                            }
                            break;
                        }
                    case MutexBehaviour.None:
                        {
                            Execute();
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Aborts, interrupts and the other cases ShouldIgnoreException matches are
                // swallowed without logging and leave HasErrored false.
                if (!ShouldIgnoreException(ex))
                {
                    BriansDiagnostics.LogError(ex, m_threadName);
                    m_exception = ex.Message + " " + ex.StackTrace + " " + m_threadName;
                }
            }

            // ThreadCompleted runs whether or not Execute threw, so a subclass can clean up or
            // report there.
            try
            {
                ThreadCompleted();
            }
            catch (Exception ex)
            {
                if (!ShouldIgnoreException(ex))
                {
                    BriansDiagnostics.LogError(ex, "Completed: " + m_threadName);
                }
                // Logging skips ignorable exceptions. The error is still stored whenever no
                // earlier one exists, even when it is of an ignorable kind.
                if (string.IsNullOrEmpty(m_exception))
                {
                    m_exception = ex.Message + " " + ex.StackTrace + " Completed: " + m_threadName;
                }
            }
            // Flags and registry change together under m_lock, so once HasCompleted returns true
            // this thread is already gone from GetNamedThreads.
            lock (m_lock)
            {
                m_isRunning = false;
                m_hasFinished = true;
                lock (m_runningThreads)
                    m_runningThreads.Remove(this);
            }
        }

        /// <summary>
        /// Matching is on the start of the message text. The abort and interrupt checks also walk
        /// inner exceptions, while the abandoned-mutex and unloaded-AppDomain checks look only at
        /// the outer one. A null or empty message is never ignored.
        /// </summary>
        public static bool ShouldIgnoreException(Exception ex)
        {
            if (string.IsNullOrEmpty(ex.Message))
                return false;

            if (IsThreadBeingAborted(ex)) return true;
            if (IsThreadBeingInterrupted(ex)) return true;

            if (ex.Message.StartsWith("The wait completed due to an abandoned mutex"))
                return true;

            if (ex.Message.StartsWith("Attempted to access an unloaded AppDomain"))
                return true;

            return false;
        }

        public static bool IsThreadBeingInterrupted(Exception ex)
        {
            if (string.IsNullOrEmpty(ex.Message))
                return false;

            if (ex.Message.StartsWith("Thread was interrupted from a waiting state"))
                return true;

            if (ex.InnerException != null)
            {
                return IsThreadBeingInterrupted(ex.InnerException);
            }

            return false;
        }

        public static bool IsThreadBeingAborted(Exception ex)
        {
            if (string.IsNullOrEmpty(ex.Message))
                return false;

            if (ex.Message.StartsWith("Thread was being aborted."))
                return true;

            if (ex.InnerException != null)
            {
                return IsThreadBeingAborted(ex.InnerException);
            }

            return false;
        }

        protected abstract void Execute();

        protected virtual void ThreadCompleted()
        {
        }
    }
}
