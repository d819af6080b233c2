#region using directives

using System;

#endregion

namespace Platform.Tasks
{
    /// <summary>
    /// Each Dispose calls Release once, so disposing twice is a lock/unlock mismatch.
    /// </summary>
    public class AsyncReaderWriterLockReleaser : IDisposable
    {
        private AsyncReaderWriterLock _ReaderWriterLock;

        internal AsyncReaderWriterLockReleaser(AsyncReaderWriterLock readWriteLock)
        {
            this._ReaderWriterLock = readWriteLock;
        }

        internal AsyncReaderWriterLock ReaderWriterLock => this._ReaderWriterLock;

        public void Dispose()
        {
            this._ReaderWriterLock.Release();
        }
    }
}
