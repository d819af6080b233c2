/*
 * Releases one hold on an AsyncReaderWriterLock when disposed. It is built either from the lock
 * alone or from a subject plus a lock type, and Dispose releases through whichever it was given.
 */
#region using directives

using System;

#endregion

namespace Platform.Tasks
{
    public class AsyncReaderWriterLockReleaser : IDisposable
    {
        private AsyncReaderWriterLock _ReaderWriterLock;
        private AsyncReaderWriterLockSubject _Subject;
        private AsyncReaderWriterLockType _Type;

        internal AsyncReaderWriterLockReleaser(AsyncReaderWriterLock readWriteLock)
        {
            this._ReaderWriterLock = readWriteLock;
        }

        /// <summary>
        /// Releases one hold of the given type on a subject.
        /// </summary>
        internal AsyncReaderWriterLockReleaser(AsyncReaderWriterLockSubject subject, AsyncReaderWriterLockType type)
        {
            this._ReaderWriterLock = subject.Locker;
            this._Subject = subject;
            this._Type = type;
        }

        internal AsyncReaderWriterLock ReaderWriterLock => this._ReaderWriterLock;

        public void Dispose()
        {
            // With a subject, the subject's Release is told which type of hold ends.
            if (this._Subject != null)
            {
                this._Subject.Release(this._Type);
            }
            else
            {
                // Drops one reader or the writer and grants queued requests in arrival order.
                this._ReaderWriterLock.Release();
            }
        }
    }
}
