/*
 * Disposing releases one hold on an AsyncWait, passing it to the next queued waiter or freeing it.
 */
#region using directives

using System;

#endregion

namespace Platform.Tasks
{
    public class AsyncWaitReleaser : IDisposable
    {
        private AsyncWait _Waiter;

        internal AsyncWaitReleaser(AsyncWait waiter)
        {
            this._Waiter = waiter;
        }

        public void Dispose()
        {
            this._Waiter.Release();
        }
    }
}
