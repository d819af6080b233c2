#region using directives

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Tasks
{
    /// <summary>
    /// A base class for providing feature specific wait handlers.
    /// </summary>
    public abstract class AsyncWait
    {
        /// <summary>
        /// Holds waiters in FIFO order. Subclasses lock it to guard their own state too.
        /// </summary>
        protected readonly Queue<TaskCompletionSource<Boolean>> _Queue = new Queue<TaskCompletionSource<Boolean>>();

        public Int32 Pending
        {
            get
            {
                lock (this._Queue)
                {
                    return this._Queue.Count;
                }
            }
        }

        /// <summary>Dequeues a task from the queue.</summary>
        /// <returns>The next task to process, if any.</returns>
        protected abstract TaskCompletionSource<Boolean> DequeueTask();

        /// <summary>Place in a queue to wait.</summary>
        /// <returns>The next task to process, if any.</returns>
        protected abstract TaskCompletionSource<Boolean> StartWait();

        /// <summary>Release the next queued task.</summary>
        protected internal void Release()
        {
            TaskCompletionSource<Boolean> tcs;

            // Waiters that already timed out or were cancelled fail TrySetResult and are skipped,
            // so the slot goes to the next waiter or back to the owner state.
            do
            {
                tcs = this.DequeueTask();

                if (tcs == null)
                {
                    return;
                }
            } while (!tcs.TrySetResult(true));
        }

        /// <summary>
        /// Asynchronously locks to wait for exclusive access to the resource.
        /// </summary>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        protected async Task EnterAsync()
        {
            var tcs = this.StartWait();

            if (tcs != null)
            {
                await tcs.Task;
            }
        }

        /// <summary>
        /// Asynchronously locks to wait for exclusive access to the resource.
        /// </summary>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        protected async Task EnterAsync(CancellationToken cancellationToken)
        {// Throws on pre-cancellation
            cancellationToken.ThrowIfCancellationRequested();

            var tcs = this.StartWait();

            if (tcs == null)
            {
                return;
            }
            else using (cancellationToken.Register(() => tcs.TrySetCanceled(), false))
                {
                    await tcs.Task;
                }
        }

        /// <summary>
        /// Asynchronously locks to wait for exclusive access to the resource.
        /// </summary>
        /// <param name="timeout">A time limit to wait for entrance.</param>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        protected async Task<Boolean> EnterAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Throws on pre-cancellation
            cancellationToken.ThrowIfCancellationRequested();

            var tcs = this.StartWait();

            if (tcs == null)
            {
                return true;
            }
            // Throws ArgumentOutOfRangeException for timeout < -1
            else using (var timer = new CancellationTokenSource(timeout))
                using (timer.Token.Register(() => tcs.TrySetResult(false), false))
                using (cancellationToken.Register(() => tcs.TrySetCanceled(), false))
                {
                    return await tcs.Task;
                }
        }
    }
}
