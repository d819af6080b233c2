using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Platform.Extensions
{
    public static class RxParallelExtensions
    {
        /// <summary>
        /// Runs the handler for each item as it arrives, without waiting for the earlier ones to
        /// finish; the result is subscribed to start it.
        /// </summary>
        public static IObservable<Unit> Parallel<T>(this IObservable<T> source, Func<T, Task> handler)
        {
            return source.SelectMany(item => Observable.FromAsync(() => handler(item)));
        }
    }
}
