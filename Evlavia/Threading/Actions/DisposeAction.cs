/*
 * Runs a delegate on the first Dispose and then clears it, so later calls do nothing. If the
 * delegate throws, it stays set and runs again on the next Dispose.
 */
using System;

namespace Evlavia.Threading.Actions
{
    public class DisposeAction : IDisposable
    {
        private Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (_action != null)
            {
                _action();
                _action = null;
            }
        }

        #endregion
    }
}
