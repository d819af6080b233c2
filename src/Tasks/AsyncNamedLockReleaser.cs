/*
 * Returned by AsyncNamedLock's EnterAsync once the key's lock is entered; disposing it releases
 * the hold taken on the key given at creation.
 */
#region using directives

using System;

#endregion

namespace Platform.Tasks
{
    public class AsyncNamedLockReleaser : IDisposable
    {
        private AsyncNamedLock _NamedLock;
        private Object _Source;

        internal AsyncNamedLockReleaser(AsyncNamedLock namedLock, Object source)
        {
            this._NamedLock = namedLock;
            this._Source = source;
        }

        internal AsyncNamedLock NamedLock => this._NamedLock;

        public void Dispose()
        {
            // Exit maps a null key to the shared default entry and drops the key's entry once its
            // lock is idle.
            this._NamedLock.Exit(this._Source);
        }
    }
}
