using System;

namespace Dazzle.BaseClassLibrary
{
    /// <summary>
    /// Runs an action once, when disposed.
    /// </summary>
    internal sealed class DisposableAction : IDisposable
    {
        private Action action;

        public DisposableAction(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            Action toRun = action;
            action = null;
            if (toRun != null)
                toRun();
        }
    }
}
