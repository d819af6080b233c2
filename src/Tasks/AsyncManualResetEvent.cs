#region using directives

using System;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Tasks
{
    /// <summary>Provides an async-compatible manual-reset event.</summary>
    public class AsyncManualResetEvent
    {
        /// <summary>The underlying TCS.  Setting the TCS's result will transition the state to signaled.</summary>
        private volatile TaskCompletionSource _Tcs = new TaskCompletionSource();

        /// <summary>Initializes the event.</summary>
        /// <param name="isSet">If the event should be initialized to a set state.</param>
        public AsyncManualResetEvent(bool isSet = false)
        {
            // A set event starts with a completed source, so every waiter passes at once until
            // Reset swaps it.
            if (isSet)
            {
                this._Tcs.TrySetComplete();
            }
        }

        /// <summary>Gets whether the event is currently in the signaled state.</summary>
        public bool IsSet
        {
            get { return this._Tcs.Task.IsCompleted; }
        }

        /// <summary>Sets the event to being in the signaled state.</summary>
        public void Set()
        {
            // TrySetComplete is a no-op on an already signaled source, so repeated Set calls are
            // harmless.
            this._Tcs.TrySetComplete();
        }

        /// <summary>Sets the event to being in the unsignaled state.</summary>
        public void Reset()
        {
            // The loop retries only when another thread swapped the source between the read and
            // the compare-exchange. An unsignaled source is kept, so waiters already parked on it
            // stay parked.
            for (;;)
            {
                var tcs = this._Tcs;
                // Swapping in a fresh source is what unsignals the event. Waiters holding the old
                // completed task have already been released.
                if (!tcs.Task.IsCompleted || Interlocked.CompareExchange(ref this._Tcs, new TaskCompletionSource(), tcs) == tcs)
                {
                    return;
                }
            }
        }

        /// <summary>Waits for the event to be in the signaled state.</summary>
        /// <returns>The task completing when the event is signaled.</returns>
        public async Task WaitAsync()
        {
            await this._Tcs.Task;
        }

        /// <summary>Waits for the event to be in the signaled state.</summary>
        /// <param name="cancellationToken">A cancellation token to observe.</param>
        /// <returns>A task that completes when the event is signaled, or throws in response to cancellation.</returns>
        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            // Throws on pre-cancellation
            cancellationToken.ThrowIfCancellationRequested();

            // Create a new TCS for this wait
            var tcs = new TaskCompletionSource();

            using (cancellationToken.Register(() =>
            {
                tcs.TrySetCanceled();
            }, false))
            {
                // The inner await rethrows the cancellation when the token wins.
                await await Task.WhenAny(tcs.Task, this._Tcs.Task);
            }
        }

        /// <summary>Waits for the event to be in the signaled state.</summary>
        /// <param name="timeout">A time limit to wait for the signal.</param>
        /// <param name="cancellationToken">A cancellation token to observe.</param>
        /// <returns>The task completing when the event is signaled.</returns>
        public async Task<Boolean> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Throws on pre-cancellation
            cancellationToken.ThrowIfCancellationRequested();

            // The current task is captured before the timer starts, so a Reset during the wait
            // does not switch which signal this call observes.
            var returnedTask = this._Tcs.Task;

            // Create a new TCS for this wait
            var tcs = new TaskCompletionSource();

            // Throws ArgumentOutOfRangeException for timeout < -1
            using (var timer = new CancellationTokenSource(timeout))
            using (cancellationToken.Register(() =>
            {
                tcs.TrySetCanceled();
            }, false))
            using (timer.Token.Register(() =>
            {
                // The timer completes the private source instead of cancelling it, which is how a
                // timeout becomes a false result.
                tcs.TrySetComplete();
            }, false))
            {
                var completedTask = await Task.WhenAny(tcs.Task, returnedTask);
                // True only when the event signaled first. Both timeout and cancellation give
                // false; cancellation never throws after the initial check.
                return completedTask == returnedTask;
            }
        }
    }
}
