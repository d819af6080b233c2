using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Threading
{
    /// <summary>
    /// Provides a task scheduler that ensures a maximum concurrency level while
    /// running on top of the thread pool.
    /// </summary>
    public class LimitedConcurrencyTaskScheduler : TaskScheduler
    {
        /// <summary>
        /// Per thread, so only the pool threads running this scheduler's loop report true and may
        /// inline tasks.
        /// </summary>
        [ThreadStatic]
        private static bool _CurrentThreadIsProcessingItems;
        private readonly LinkedList<Task> _Tasks = new LinkedList<Task>();
        private readonly int _MaxDegreeOfParallelism;
        /// <summary>
        /// Number of pool work items started and not yet finished; never exceeds the maximum degree
        /// of parallelism.
        /// </summary>
        private int _DelegatesQueuedOrRunning = 0;

        /// <summary>
        /// Initializes an instance of the LimitedConcurrencyTaskScheduler class with the
        /// specified degree of parallelism.
        /// </summary>
        /// <param name="maxDegreeOfParallelism">The maximum degree of parallelism provided by this scheduler.</param>
        public LimitedConcurrencyTaskScheduler(int maxDegreeOfParallelism = 1)
        {
            // Zero would let queued tasks never start, so at least one worker is required.
            if (maxDegreeOfParallelism < 1) { throw new ArgumentOutOfRangeException("maxDegreeOfParallelism"); }
            _MaxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        /// <summary>Gets the maximum concurrency level supported by this scheduler.</summary>
        public sealed override int MaximumConcurrencyLevel => _MaxDegreeOfParallelism;

        /// <summary>Queues a task to the scheduler.</summary>
        /// <param name="task">The task to be queued.</param>
        protected sealed override void QueueTask(Task task)
        {
            // The queue and the running count are changed together under this lock so a new worker
            // is started only while below the cap.
            lock (_Tasks)
            {
                _Tasks.AddLast(task);
                // With a cap of 2 and two workers running, a third task is only queued and is
                // picked up by a running worker when it loops.
                if (_DelegatesQueuedOrRunning < _MaxDegreeOfParallelism)
                {
                    ++_DelegatesQueuedOrRunning;
                    NotifyThreadPoolOfPendingWork();
                }
            }
        }

        /// <summary>
        /// Informs the ThreadPool that there's work to be executed for this scheduler.
        /// </summary>
        private void NotifyThreadPoolOfPendingWork()
        {
            // Each work item drains the shared queue until empty, so one item can run many tasks
            // in sequence.
            ThreadPool.UnsafeQueueUserWorkItem(_ => {
                // Note that the current thread is now processing work items.
                // This is necessary to enable inlining of tasks into this thread.
                _CurrentThreadIsProcessingItems = true;
                try
                {
                    // Process all available items in the queue.
                    while (true)
                    {
                        // Tasks run outside the lock so other threads can queue or dequeue while
                        // one executes.
                        Task item;
                        lock (_Tasks)
                        {
                            // When there are no more items to be processed,
                            // note that we're done processing, and get out.
                            if (_Tasks.Count == 0)
                            {
                                // Decremented under the same lock that saw the queue empty, so a
                                // task queued right after will start a new worker.
                                --_DelegatesQueuedOrRunning;
                                break;
                            }

                            // Get the next item from the queue
                            item = _Tasks.First.Value;
                            _Tasks.RemoveFirst();
                        }

                        // Execute the task we pulled out of the queue
                        TryExecuteTask(item);
                    }
                }
                    // We're done processing items on the current thread
                finally { _CurrentThreadIsProcessingItems = false; }
            }, null);
        }

        /// <summary>Attempts to execute the specified task on the current thread.</summary>
        /// <param name="task">The task to be executed.</param>
        /// <param name="taskWasPreviouslyQueued"></param>
        /// <returns>Whether the task could be executed on the current thread.</returns>
        protected sealed override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // If this thread isn't already processing a task, we don't support inlining
            if (!_CurrentThreadIsProcessingItems) { return false; }

            // If the task was previously queued, remove it from the queue
            return
                taskWasPreviouslyQueued
                    ? (TryDequeue(task) && TryExecuteTask(task))
                    : TryExecuteTask(task);
        }

        /// <summary>Attempts to remove a previously scheduled task from the scheduler.</summary>
        /// <param name="task">The task to be removed.</param>
        /// <returns>Whether the task could be found and removed.</returns>
        protected sealed override bool TryDequeue(Task task)
        {
            // Lets the runtime take back a queued task, for example one being inlined elsewhere;
            // returns false if a worker already took it.
            lock (_Tasks) { return _Tasks.Remove(task); }
        }

        /// <summary>Gets an enumerable of the tasks currently scheduled on this scheduler.</summary>
        /// <returns>An enumerable of the tasks currently scheduled.</returns>
        protected sealed override IEnumerable<Task> GetScheduledTasks()
        {
            // Only a quick lock attempt is made; a busy queue reports not supported rather than
            // blocking a debugger.
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(_Tasks, ref lockTaken);
                // Returns the live list, which is no longer protected once the lock is released in
                // the finally block.
                if (lockTaken) { return _Tasks; }
                else { throw new NotSupportedException(); }
            }
            finally
            {
                if (lockTaken) { Monitor.Exit(_Tasks); }
            }
        }
    }
}
