/*
 * Runs an action repeatedly on a delay that can be replaced at any time. SetTimer and StopTimer
 * store the new delay and action, then set the event. Setting the event ends RunAsync's current
 * wait, so its next wait uses the new values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    public class AsyncCommandTimer
    {
        private readonly AsyncAutoResetEvent _Event;
        private TimeSpan? _Delay;
        private Func<CancellationToken, Task> _Action;

        public AsyncCommandTimer()
        {
            _Event = new AsyncAutoResetEvent(false);
        }

        public void SetTimer(TimeSpan delay, Func<CancellationToken, Task> action)
        {
            _Delay = delay;
            _Action = action;
            _Event.Set();
        }

        public void SetTimer(TimeSpan delay, Action action)
        {
            _Delay = delay;
            _Action = _ => { action(); return Task.CompletedTask; };
            _Event.Set();
        }

        public void StopTimer()
        {
            _Delay = null;
            _Action = null;
            _Event.Set();
        }

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                var triggered = true;

                if (!_Delay.HasValue) { await _Event.WaitAsync(cancellationToken); }

                else { triggered = await _Event.WaitAsync(_Delay.Value, cancellationToken); }

                // triggered starts as true, so an untimed wait never runs the action. After a
                // timed wait, the action runs only if the wait returned false, and then the loop
                // waits the same delay again.
                if (!triggered && _Action != null) { await _Action(cancellationToken); }
            }
        }
    }
}
