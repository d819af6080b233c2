/*
 * Base for connectors whose optional worker task can be awaited. A null task completes at once.
 */
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation
{
    public abstract class MessageBusTransportCollection
    {
        protected Task WorkerTask { get; set; }

        public async Task WaitUntilFinishedAsync()
        {
            if (WorkerTask != null)
                await WorkerTask;
        }
    }
}
