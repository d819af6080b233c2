/*
 * Runs Callback each time an auto-reset event wakes: Trigger sets the event, and RunAsync loops
 * forever, awaiting the event and then the callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    public class AsyncCommandTrigger
    {
        private readonly AsyncAutoResetEvent _Event;

        public AsyncCommandTrigger()
        {
            _Event = new AsyncAutoResetEvent(false);
        }

        public AsyncCommandTrigger(Func<CancellationToken, Task> callback)
        {
            _Event = new AsyncAutoResetEvent(false);
            Callback = callback;
        }

        public Func<CancellationToken, Task> Callback { get; set; }

        public void Trigger() {_Event.Set();}

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                // Triggers that arrive while the callback runs only leave the event set, so
                // together they cause one more run rather than one run per call.
                await _Event.WaitAsync(cancellationToken);

                await Callback(cancellationToken);
            }
        }
    }
}
