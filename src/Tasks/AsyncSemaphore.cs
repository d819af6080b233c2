#region using directives

using System;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Tasks
{
    /// <summary>
    /// Provides an async-compatible semaphore which limits access to a resource to a certain number of concurrent tasks.
    /// </summary>
    public class AsyncSemaphore : AsyncWait
    {
        /// <summary>
        /// The number of free slots. It goes up only when a release finds no waiter.
        /// </summary>
        private volatile int _CurrentCount;

        /// <summary>
        /// Initializes the semaphore to the specified initial count.
        /// </summary>
        public AsyncSemaphore(Int32 initialCount)
        {
            if (initialCount < 0)
            {
                // Zero is allowed: every entry then waits for a Release.
                throw new ArgumentOutOfRangeException("initialCount");
            }

            this._CurrentCount = initialCount;
        }

        /// <summary>
        /// True when every slot is taken. Queued waiters may still exist.
        /// </summary>
        public bool IsBussy => this._CurrentCount == 0;

        /// <summary>
        /// Asynchronously locks to wait for exclusive access to the resource.
        /// </summary>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockAsync()
        {
            await this.EnterAsync();

            return new AsyncWaitReleaser(this);
        }

        /// <summary>
        /// Asynchronously locks to wait for exclusive access to the resource.
        /// </summary>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken)
        {
            await this.EnterAsync(cancellationToken);

            return new AsyncWaitReleaser(this);
        }

        /// <summary>
        /// Asynchronously locks to wait for exclusive access to the resource.
        /// </summary>
        /// <param name="timeout">A time limit to wait for entrance.</param>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (!await this.EnterAsync(timeout, cancellationToken))
            {
                throw new TimeoutException();
            }

            return new AsyncWaitReleaser(this);
        }

        /// <summary>
        /// Dequeues a task from the queue.
        /// </summary>
        /// <returns>The next task to process, if any.</returns>
        protected override TaskCompletionSource<Boolean> DequeueTask()
        {
            lock (this._Queue)
            {
                if (this._Queue.Count == 0)
                {
                    // No waiter is queued, so the freed slot goes back to the count. Otherwise the
                    // slot passes straight to the dequeued waiter.
                    this._CurrentCount++;

                    return null;
                }

                return this._Queue.Dequeue();
            }
        }

        /// <summary>
        /// Starts a wait for the said token.
        /// </summary>
        protected override TaskCompletionSource<Boolean> StartWait()
        {
            lock (this._Queue)
            {
                if (this._CurrentCount > 0)
                {
                    // A free slot is taken without queuing, and null tells the caller to continue
                    // immediately.
                    this._CurrentCount--;

                    return null;
                }

                var tcs = new TaskCompletionSource<Boolean>();

                this._Queue.Enqueue(tcs);

                return tcs;
            }
        }
    }
}
