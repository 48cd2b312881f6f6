/*
 * Wraps a delegate as a recurring maintenance task registered under commonName.
 */
using System;

namespace Evlavia.Threading
{
    public class MaintenanceAction : MaintenanceThread.MaintenanceTask
    {
        private Action _action = null;

        public MaintenanceAction(TimeSpan frequency, string commonName, Action action)
            : base(frequency, commonName, false)
        {
            _action = action;
            MaintenanceThread.Add(this);
        }

        public override void DoWork()
        {
            _action();
        }
    }
}
