/*
 * Turns the first signal from any of several observables into one awaitable result. A value
 * completes the task, an error faults it, and completion cancels it. Later signals are ignored
 * because every call uses TrySet. Subscriptions start in the constructor, so a value that arrives
 * before WaitAsync is still kept. Dispose ends them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation
{
    public class ObservableWaiter<T> : IObserver<T>, IDisposable
    {
        IDisposable[] Subscriptions;
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inside the publisher's
        /// OnNext call.
        /// </summary>
        public TaskCompletionSource<T> TaskCompletionSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        public ObservableWaiter(params IObservable<T>[] observable)
        {
            Subscriptions = observable.Select(o => o.Subscribe(this)).ToArray();
        }

        public void Dispose()
        {
            foreach (var item in Subscriptions)
                item.Dispose();
        }

        public void OnCompleted()
        {
            TaskCompletionSource.TrySetCanceled();
        }

        public void OnError(Exception error)
        {
            TaskCompletionSource.TrySetException(error);
        }

        public void OnNext(T value)
        {
            TaskCompletionSource.TrySetResult(value);
        }

        public async Task<T> WaitAsync(CancellationToken cancellationToken)
        {
            // The registration is disposed once the await finishes, so a later cancel has no
            // effect.
            using (cancellationToken.Register(() => TaskCompletionSource.TrySetCanceled()))
                return await TaskCompletionSource.Task;
        }
    }
}
