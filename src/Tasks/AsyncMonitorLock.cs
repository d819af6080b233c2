/*
 * A disposable handle whose Dispose calls Exit on the monitor it was created with, so a using
 * block ends the hold.
 */
using System;

namespace Platform.Tasks
{
    public class AsyncMonitorLock : IDisposable
    {
        private AsyncMonitor _Monitor;

        internal AsyncMonitorLock(AsyncMonitor monitor)
        {
            _Monitor = monitor;
        }

        public void Dispose()
        {
            _Monitor.Exit();
        }
    }
}
