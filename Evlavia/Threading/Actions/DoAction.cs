/*
 * Runs the delegate at once, on the calling thread, inside the constructor; its exceptions reach
 * the caller.
 */
using System;
using Evlavia.Diagnostics;

namespace Evlavia.Threading.Actions
{
    public class DoAction
    {
        public DoAction(Action action)
        {
            action();
        }
    }
}
