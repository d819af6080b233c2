#region using directives

using System;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Tasks
{
    /// <summary>
    /// Provides an async-compatible monitor which limits access to a resource to a single task at a time.
    /// </summary>
    public class AsyncMonitor : AsyncWait
    {
        /// <summary>
        /// True while one holder owns the monitor. It is changed only under the queue lock.
        /// </summary>
        private volatile bool _IsEntered;

        public bool IsBussy => this._IsEntered;

        /// <summary>Leaves the monitor, handing it to the next waiter.</summary>
        internal void Exit() => this.Release();

        /// <summary>
        /// Asynchronously lock to wait for exclusive access to the resource.
        /// </summary>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockAsync()
        {
            await this.EnterAsync();

            return new AsyncWaitReleaser(this);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive access to the resource.
        /// </summary>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken)
        {
            await this.EnterAsync(cancellationToken);

            return new AsyncWaitReleaser(this);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive access to the resource.
        /// </summary>
        /// <param name="timeout">A time limit to wait for entrance.</param>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (!await this.EnterAsync(timeout, cancellationToken))
            {
                // A timed-out wait has already left its queue entry completed with false, so
                // Release skips it and no lock is held.
                throw new TimeoutException();
            }

            return new AsyncWaitReleaser(this);
        }

        /// <summary>Dequeues a task from the queue.</summary>
        /// <returns>The taskcompletionsource for the next task to process, if any.</returns>
        protected override TaskCompletionSource<Boolean> DequeueTask()
        {
            lock (this._Queue)
            {
                if (this._Queue.Count == 0)
                {
                    // With nobody waiting, release clears ownership. Otherwise ownership passes
                    // directly to the dequeued waiter and the flag stays true.
                    this._IsEntered = false;

                    return null;
                }

                return this._Queue.Dequeue();
            }
        }

        /// <summary>Add a task to the queue.</summary>
        /// <returns>The taskcompletionsource for the task.</returns>
        protected override TaskCompletionSource<Boolean> StartWait()
        {
            lock (this._Queue)
            {
                // The first caller takes the monitor without queuing. A null return tells
                // EnterAsync not to wait.
                if (!this._IsEntered)
                {
                    this._IsEntered = true;

                    return null;
                }

                var tcs = new TaskCompletionSource<Boolean>();

                this._Queue.Enqueue(tcs);

                return tcs;
            }
        }
    }
}
