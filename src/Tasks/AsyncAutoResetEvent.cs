using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    /// <summary>
    /// An async compatible version of AutoResetEvent
    /// </summary>
    public class AsyncAutoResetEvent : AsyncWait
    {
        /// <summary>
        /// Set when a signal arrives with no waiter, so the next waiter passes straight through;
        /// signals do not accumulate.
        /// </summary>
        private bool _Signaled = false;

        public AsyncAutoResetEvent(bool isSet = false)
        {
            _Signaled = isSet;
        }


        public bool IsSet => _Signaled;

        public async Task WaitAsync()
        {
            await EnterAsync();
        }

        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            await EnterAsync(cancellationToken);
        }

        public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return await EnterAsync(timeout, cancellationToken);
        }

        /// <summary>
        /// Returns null when the stored signal was consumed and the caller need not wait; otherwise
        /// the caller awaits the queued source.
        /// </summary>
        protected override TaskCompletionSource<bool> StartWait()
        {
            lock (_Queue)
            {
                if (_Signaled)
                {
                    _Signaled = false;
                    return null;
                }
                else
                {
                    var tcs = new TaskCompletionSource<bool>();
                    _Queue.Enqueue(tcs);
                    return tcs;
                }
            }
        }

        /// Removes and returns the first queued task, or marks the event as signaled when none is queued.
        protected override TaskCompletionSource<bool> DequeueTask()
        {
            lock (_Queue)
            {
                // With no waiter, the signal is kept for the next one; several signals in a row
                // still let only one waiter pass.
                if (_Queue.Count == 0)
                {
                    _Signaled = true;
                    return null;
                }
                else { return _Queue.Dequeue(); } // Remove from the waiter queue
            }
        }

        /// <summary>
        /// Releases the first waiting future if any are presently waiting,
        /// or sets the given for any additional future that subsequently waits.
        /// This causes the event to behave identically to an AutoResetEvent in the Signaled state.
        /// </summary>
        public void Set()
        {
            Release();
        }

        /// <summary>
        /// Releases all waiters and clears the signaled state.
        /// </summary>
        public void PulseAll()
        {
            // Waiters are completed outside the lock so their continuations cannot run while the
            // queue is locked.
            TaskCompletionSource<bool>[] waiters = null;
            lock (_Queue)
            {
                waiters = _Queue.ToArray();
                _Queue.Clear();
                _Signaled = false;
            }
            foreach (var waiter in waiters)
            {
                waiter.TrySetResult(true);
            }
        }
    }
}
