using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    /// <summary>
    /// A simple countdown event synchronization primitive for asynchronous waits.
    /// </summary>
    public class AsyncCountdownEvent
    {
        /// <summary>
        /// Stays set once the count reaches zero; the event is never reset.
        /// </summary>
        readonly AsyncManualResetEvent _Event;
        int _Count;

        public AsyncCountdownEvent(int initialCount)
        {
            if (initialCount < 0)
            {
                throw new ArgumentOutOfRangeException("initialCount");
            }

            _Count = initialCount;
            // A zero starting count means waiters complete at once.
            _Event = new AsyncManualResetEvent(_Count == 0);
        }

        public void Signal()
        {
            // Early check for the common case of over-signalling; the check after the decrement
            // catches concurrent callers that both passed it.
            if (_Count <= 0)
            {
                throw new InvalidOperationException();
            }

            int newCount = Interlocked.Decrement(ref _Count);
            if (newCount == 0)
            {
                _Event.Set();
            }
            else if (newCount < 0)
            {
                // The count is left negative here, so every later signal also throws.
                throw new InvalidOperationException();
            }
        }

        public Task WaitAsync()
        {
            return _Event.WaitAsync();
        }

        public Task WaitAsync(CancellationToken cancellationToken)
        {
            return _Event.WaitAsync(cancellationToken);
        }

        public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return _Event.WaitAsync(timeout, cancellationToken);
        }

        /// <summary>
        /// Signals the countdown event and asynchronously waits for the count to reach zero.
        /// </summary>
        public Task SignalAndWaitAsync()
        {
            // Throws before waiting when the count is already zero, so the caller never waits in
            // that case.
            Signal();
            return WaitAsync();
        }

        /// <summary>
        /// Signals the countdown event and asynchronously waits for the count to reach zero.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to observe.</param>
        public Task SignalAndWaitAsync(CancellationToken cancellationToken)
        {
            Signal();
            return WaitAsync(cancellationToken);
        }
    }
}
