using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace Platform.Extensions
{
    public static class RxExtensions
    {
        /// <summary>
        /// Returns true as soon as a completed task's result satisfies the condition. It then
        /// cancels the source and waits for the rest. With no tasks, it cancels immediately and
        /// returns false.
        /// </summary>
        public static async Task<bool> WhenAnyResult<TResult>(this IEnumerable<Task<TResult>> tasks, Func<TResult, bool> condition, CancellationTokenSource cancelation)
        {
            // create a set from the original sequence
            var remainingTasks = new HashSet<Task<TResult>>(tasks);

            // success is set before cancellation, so the value returned after a caught
            // cancellation still reflects the match.
            bool success = false;
            try
            {
                // loop as long as are remaining tasks
                while (remainingTasks.Any() && !success)
                {
                    // get first completed task
                    var firstFinished = await Task.WhenAny(remainingTasks);

                    // remove from the list
                    remainingTasks.Remove(firstFinished);

                    // check if found good result; a cancelled or faulted task has none
                    if (firstFinished.IsCompletedSuccessfully && condition(firstFinished.Result))
                        success = true;
                }

                // cancel the rest.
                cancelation.Cancel();

                // Faults other than cancellation from the remaining tasks propagate to the caller.
                await Task.WhenAll(remainingTasks.ToArray());
            }
            catch (OperationCanceledException)
            {
                DebugExtensions.WriteLine("Task[] WhenAnyResult was Canceled with result {0}", success);
            }
            return success;
        }
    }
}
