/*
 * A disposable handle whose Dispose calls Release on the semaphore it was built with; disposing it
 * twice calls Release twice.
 */
using System;

namespace Platform.Tasks
{
    public class AsyncSemaphoreReleaser : IDisposable
    {
        private AsyncSemaphore _Semaphore;

        internal AsyncSemaphoreReleaser(AsyncSemaphore semaphore)
        {
            _Semaphore = semaphore;
        }

        public void Dispose()
        {
            _Semaphore.Release();
        }
    }
}
