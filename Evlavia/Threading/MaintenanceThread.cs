/*
 * Runs registered housekeeping tasks on one thread that holds a system-wide mutex named after it,
 * so only one process runs them at a time. Tasks sit in a static list ordered by next due time.
 * The thread runs every due task from the front, moving each back into place after it runs, then
 * sleeps until the next is due, at most five minutes. Add registers a task and calls KickStart,
 * which starts the thread or replaces one that has finished, such as after the list emptied or
 * another holder kept the mutex.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Evlavia.Diagnostics;

namespace Evlavia.Threading
{
    public class MaintenanceThread : CThreadObject
    {
        public abstract class MaintenanceTask
        {
            private DateTime _nextScheduled;
            private TimeSpan _frequency;
            private string _commonName;

            public abstract void DoWork();

            public MaintenanceTask(TimeSpan frequency, string commonName, bool scheduleNow = true)
            {
                _frequency = frequency;
                // A new task is due at once, so it runs on the thread's next pass.
                _nextScheduled = DateTime.Now;
                _commonName = commonName;

                if (scheduleNow)
                    MaintenanceThread.Add(this);
            }

            public DateTime NextScheduledFor
            {
                get
                {
                    return _nextScheduled;
                }
            }

            public void DoScheduledWork()
            {
                try
                {
                    DoWork();
                }
                finally
                {
                    // Set in finally so a failing task is still pushed back one period rather than
                    // retried on the next loop. For example, a 10-minute task finishing at 12:03
                    // is next due at 12:13.
                    _nextScheduled = DateTime.Now + _frequency;
                }
            }

            public string CommonName
            {
                get { return _commonName; }
            }
        }

        private const int MaxSleepSecs = 300;


        private static object m_lock = new object();
        private static MaintenanceThread m_thread = null;
        private static List<MaintenanceTask> m_work = new List<MaintenanceTask>();

        private MaintenanceThread()
            : base("Maintenance", true, ThreadPriority.BelowNormal, MutexBehaviour.TryFail)
        {
        }

        /// <summary>
        /// Runs tasks while the front one is due. After each run the front moves back into order,
        /// so the loop ends once the earliest task lies in the future.
        /// </summary>
        private void DoWork()
        {
            while (true)
            {
                MaintenanceTask work;
                lock (m_work)
                {
                    if (m_work.Count == 0)
                        break;

                    work = m_work[0];
                }

                if (work.NextScheduledFor > DateTime.Now)
                    break;

                try
                {
                    work.DoScheduledWork();
                }
                catch (Exception ex)
                {
                    if (!IsThreadBeingAborted(ex))
                    {
                        BriansDiagnostics.LogError(ex, work.CommonName);
                    }
                }

                SequenceWorkQueue();
            }
        }

        /// <summary>
        /// Makes a single bubbling pass from the front, which relies on only the first entry being
        /// out of place. That holds after Add inserts at 0 and after the front task runs. For
        /// example, due times 15, 5, 10 become 5, 15, 10 and then 5, 10, 15.
        /// </summary>
        private static void SequenceWorkQueue()
        {
            lock (m_work)
            {
                for (int i = 0; i < m_work.Count - 1; i++)
                {
                    MaintenanceTask left = m_work[i];
                    MaintenanceTask right = m_work[i + 1];

                    if (left.NextScheduledFor <= right.NextScheduledFor)
                        break;

                    m_work[i] = right;
                    m_work[i + 1] = left;
                }
            }
        }

        protected override void Execute()
        {
            // The first pass starts 20 seconds after the thread does.
            TimeSpan toWait = new TimeSpan(0, 0, 20);
            Thread.Sleep(toWait);
            while (true)
            {
                DoWork();

                DateTime nextWork;
                lock (m_work)
                {
                    // An empty list ends the thread; the next Add restarts it through KickStart,
                    // which this thread no longer counts for once it has let go of m_thread.
                    if (m_work.Count == 0)
                    {
                        lock (m_lock)
                        {
                            if (m_thread == this)
                                m_thread = null;
                        }
                        return;
                    }

                    MaintenanceTask work = m_work[0];
                    nextWork = work.NextScheduledFor;
                }

                // The sleep is capped at MaxSleepSecs. A task due in 12 minutes gives a 300-second
                // sleep, after which nothing is due yet and the wait is recomputed. Tasks added
                // during a sleep wait until it ends.
                toWait = nextWork.Subtract(DateTime.Now);
                if (toWait.TotalSeconds > 0)
                {
                    if (toWait.TotalSeconds > MaxSleepSecs)
                    {
                        toWait = TimeSpan.FromSeconds(MaxSleepSecs);
                    }
                    Thread.Sleep(toWait);
                }
            }
        }

        /// <summary>
        /// A finished thread cannot be restarted, so a new one is created; a running thread is left
        /// alone.
        /// </summary>
        public static void KickStart()
        {
            lock (m_lock)
            {
                if (m_thread == null)
                {
                    m_thread = new MaintenanceThread();
                }
                else if (m_thread.HasCompleted())
                {
                    m_thread = new MaintenanceThread();
                }
            }
        }

        public static bool IsWorking()
        {
            lock (m_lock)
            {
                if (m_thread == null)
                    return false;

                if (m_thread.HasCompleted())
                    return false;

                return true;
            }
        }

        public static void Add(MaintenanceTask work)
        {
            lock (m_work)
            {
                // A task whose CommonName is already registered is silently dropped, so each name
                // is scheduled once.
                foreach (MaintenanceTask mt in m_work)
                {
                    if (mt.CommonName == work.CommonName)
                        return;
                }

                m_work.Insert(0, work);
                SequenceWorkQueue();
            }

            KickStart();
        }
    }
}
