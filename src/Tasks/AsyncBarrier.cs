using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    /// <summary>
    /// Implements Barrier with async/await compatibility.
    /// </summary>
    public class AsyncBarrier
    {
        private readonly int _ParticipantCount;
        private int _RemainingParticipants;
        /// <summary>
        /// Waiters of the current phase; swapped for a fresh stack when the last participant
        /// arrives.
        /// </summary>
        private ConcurrentStack<TaskCompletionSource> _Waiters;
        /// <summary>
        /// Makes the push, the count and the swap one step, so each participant lands in the stack
        /// of the phase it is counted in.
        /// </summary>
        private readonly object _Lock = new object();

        public AsyncBarrier(int participantCount)
        {
            if (participantCount <= 0) { throw new ArgumentOutOfRangeException("participantCount"); }
            _RemainingParticipants = _ParticipantCount = participantCount;
            _Waiters = new ConcurrentStack<TaskCompletionSource>();
        }

        public Task SignalAndWait()
        {
            var tcs = new TaskCompletionSource();
            ConcurrentStack<TaskCompletionSource> waiters = null;
            lock (_Lock)
            {
                _Waiters.Push(tcs);
                // The participant bringing the count to zero resets it and releases everyone,
                // including itself, for the next phase.
                if (Interlocked.Decrement(ref _RemainingParticipants) == 0)
                {
                    _RemainingParticipants = _ParticipantCount;

                    // Participants of the next phase wait for the lock, so they land in the new
                    // stack.
                    waiters = _Waiters;
                    _Waiters = new ConcurrentStack<TaskCompletionSource>();
                }
            }
            // Released outside the lock, so a continuation that joins the next phase does not
            // wait for it.
            if (waiters != null)
                Parallel.ForEach(waiters, (TaskCompletionSource w) => { w.SetComplete(); });
            return tcs.Task;
        }
    }
}
