#region using directives

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Tasks
{
    /// <summary>Provides a task scheduler that ensures a maximum concurrency level while  running on top of the ThreadPool.</summary>
    public class LimitedConcurrencyTaskScheduler : TaskScheduler
    {
        /// <summary>Whether the current thread is processing work items.</summary>
        [ThreadStatic]
        private static bool _CurrentThreadIsProcessingItems;

        /// <summary>The maximum concurrency level allowed by this scheduler.</summary>
        private readonly Int32 _MaxDegreeOfParallelism;

        /// <summary>The list of tasks to be executed.</summary>
        private readonly LinkedList<Task> _Tasks = new LinkedList<Task>();

        /// <summary>Initializes an instance of the LimitedConcurrencyTaskScheduler class with the specified degree of parallelism.</summary>
        /// <param name="maxDegreeOfParallelism">The maximum degree of parallelism provided by this scheduler.</param>
        public LimitedConcurrencyTaskScheduler(Int32 maxDegreeOfParallelism = 1)
        {
            if (maxDegreeOfParallelism < 1)
            {
                throw new ArgumentOutOfRangeException("maxDegreeOfParallelism");
            }

            this._MaxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        /// <summary>Gets the maximum concurrency level supported by this scheduler.</summary>
        public sealed override Int32 MaximumConcurrencyLevel => this._MaxDegreeOfParallelism;

        /// <summary>
        /// Whether we've queued or are running delegates. This doesn't necessarily  represent the precise number of delegates, just an approximation.
        /// </summary>
        private Int32 _DelegatesQueuedOrRunning;

        /// <summary>Queues a task to the scheduler.</summary>
        /// <param name="task">The task to be queued.</param>
        protected sealed override void QueueTask(Task task)
        {
            // Add the task to the list of tasks to be processed.  If there aren't enough  delegates currently queued or running to process tasks, schedule another.
            lock (this._Tasks)
            {
                this._Tasks.AddLast(task);

                // New pool work is requested only below the limit. Running loops pick up tasks
                // added later.
                if (this._DelegatesQueuedOrRunning < this._MaxDegreeOfParallelism)
                {
                    this._DelegatesQueuedOrRunning++;

                    this.NotifyThreadPoolOfPendingWork();
                }
            }
        }

        /// <summary>Inform the ThreadPool that there's work to be executed for this scheduler.</summary>
        private void NotifyThreadPoolOfPendingWork()
        {
            var work = new WaitCallback((_) =>
            {
                // Note that the current thread is now processing work items. This is necessary to enable inlining of tasks into this thread.
                _CurrentThreadIsProcessingItems = true;

                try
                {
                    // Process all available items in the queue.
                    while (true)
                    {
                        Task item;

                        lock (this._Tasks)
                        {
                            // When there are no more items to be processed,  note that we're done processing, and get out.
                            if (this._Tasks.Count == 0)
                            {
                                // Decremented under the same lock that checks the list, so a
                                // concurrent QueueTask either sees this loop or starts a new one.
                                this._DelegatesQueuedOrRunning--;

                                break;
                            }

                            // Get the next item from the queue
                            item = this._Tasks.First.Value;

                            this._Tasks.RemoveFirst();
                        }

                        // Execute the task; if it was already inlined, skip it
                        this.TryExecuteTask(item);
                    }
                }
                finally
                {
                    _CurrentThreadIsProcessingItems = false;
                }
            });

            // Unsafe queueing does not flow the execution context to the worker.
            ThreadPool.UnsafeQueueUserWorkItem(work, null);
        }

        /// <summary>Attempts to execute the specified task on the current thread.</summary>
        /// <param name="task">The task to be executed.</param>
        /// <returns>Whether the task could be executed on the current thread.</returns>
        protected sealed override Boolean TryExecuteTaskInline(Task task, Boolean taskWasPreviouslyQueued)
        {
            // If this thread isn't already processing a task, we don't support inlining
            if (!_CurrentThreadIsProcessingItems)
            {
                // Inlining only on this scheduler's own threads keeps the parallelism limit
                // intact.
                return false;
            }
            // If the task was previously queued, remove it from the queue
            return taskWasPreviouslyQueued
                ? this.TryDequeue(task) && this.TryExecuteTask(task)
                : this.TryExecuteTask(task);
        }

        /// <summary>Attempts to remove a previously scheduled task from the scheduler.</summary>
        /// <param name="task">The task to be removed.</param>
        /// <returns>Whether the task could be found and removed.</returns>
        protected sealed override Boolean TryDequeue(Task task)
        {
            lock (this._Tasks)
            {
                return this._Tasks.Remove(task);
            }
        }

        /// <summary>Gets an enumerable of the tasks currently scheduled on this scheduler.</summary>
        /// <returns>An enumerable of the tasks currently scheduled.</returns>
        protected sealed override IEnumerable<Task> GetScheduledTasks()
        {
            var lockTaken = false;
            try
            {
                Monitor.TryEnter(this._Tasks, ref lockTaken);

                if (lockTaken)
                {
                    // The live list is returned and the lock is released in finally, so callers
                    // enumerate it unlocked.
                    return this._Tasks;
                }
                else
                {
                    // NotSupportedException when the lock is busy is a documented response for
                    // GetScheduledTasks.
                    throw new NotSupportedException();
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this._Tasks);
            }
        }
    }
}
