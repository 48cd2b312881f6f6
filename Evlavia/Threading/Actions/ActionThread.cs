/*
 * Runs a delegate once on its own thread, started from the constructor. DoInParallel is the
 * fire-and-forget form: it discards the object while the thread runs on.
 */
using System;
using System.Threading;
using Evlavia.Diagnostics;

namespace Evlavia.Threading.Actions
{
    public class ActionThread : CThreadObject
    {
        private volatile Action _action = null;

        public ActionThread(Action action, ThreadPriority priority)
            : base("ActionThread", false, priority, MutexBehaviour.None)
        {
            _action = action;
            Start();
        }

        protected override void Execute()
        {
            try
            {
                _action();
            }
            catch (Exception ex)
            {
                BriansDiagnostics.LogError(ex);
                // Rethrown after logging so the base class stores it as the thread's error.
                throw;
            }
        }

        public static void DoInParallel(Action action, ThreadPriority priority = ThreadPriority.Normal)
        {
            new ActionThread(action, priority);
        }
    }
}
