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

        public AsyncBarrier(int participantCount)
        {
            if (participantCount <= 0) { throw new ArgumentOutOfRangeException("participantCount"); }
            _RemainingParticipants = _ParticipantCount = participantCount;
            _Waiters = new ConcurrentStack<TaskCompletionSource>();
        }

        public Task SignalAndWait()
        {
            var tcs = new TaskCompletionSource();
            _Waiters.Push(tcs);
            // The participant bringing the count to zero resets it and releases everyone,
            // including itself, for the next phase.
            if (Interlocked.Decrement(ref _RemainingParticipants) == 0)
            {
                _RemainingParticipants = _ParticipantCount;

                // Participants of the next phase that arrive before this swap land in the old
                // stack and are released with this phase.
                var waiters = _Waiters;
                _Waiters = new ConcurrentStack<TaskCompletionSource>();

                Parallel.ForEach(waiters, (TaskCompletionSource w) => { w.SetComplete(); });
            }
            return tcs.Task;
        }
    }
}
