#region using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Tasks
{
    /// <summary>
    /// Provides an async-compatible read and write lock. Multiple reads and a single write can be active at one time.
    /// </summary>
    public class AsyncReaderWriterLock
    {
        /// <summary>
        /// A queued request: the lock type it wants, and the source completed when it is granted.
        /// </summary>
        private class LockRequest
        {
            public AsyncReaderWriterLockType LockType { get; set; }

            public TaskCompletionSource Source { get; set; } = new TaskCompletionSource();
        }

        private readonly Int32 _MaximumReadTasks;
        private readonly Int32 _MaximumPendingTasks;
        private readonly Queue<LockRequest> _Queue;
        /// <summary>
        /// The number of active readers. Canceled grants are subtracted back in Release.
        /// </summary>
        private volatile Int32 _ReadCount;
        private volatile AsyncReaderWriterLockType _LockType;

        /// <summary>
        /// Initializes the limiter to the specified maximum count of read tasks.
        /// </summary>
        /// <param name="maximumReadTasks">The maximum number of read tasks to process concurrently. If this value is 0, all tasks will be read tasks.</param>
        /// <param name="maximumPendingTasks">The maximum number of tasks to allow pending. If this value is 0, no limit.</param>
        public AsyncReaderWriterLock(Int32 maximumReadTasks = 0, Int32 maximumPendingTasks = 0)
        {
            if (maximumReadTasks < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            this._MaximumReadTasks = maximumReadTasks;
            this._MaximumPendingTasks = maximumPendingTasks;
            this._Queue = new Queue<LockRequest>();
        }

        /// <summary>
        /// The maximum number of read tasks to process concurrently.
        /// </summary>
        public Int32 MaximumReadTasks => this._MaximumReadTasks;

        /// <summary>
        /// The maximum number of pending tasks to allow.
        /// </summary>
        public Int32 MaximumPendingTasks => this._MaximumPendingTasks;

        /// <summary>
        /// Gets the current state of this instance. State may be none, read, or write.
        /// </summary>
        public AsyncReaderWriterLockType State => this._LockType;

        /// <summary>
        /// Gets the current number of read tasks active. If the active state is write, the value is always 1.
        /// </summary>
        public Int32 ActiveCount
        {
            get
            {
                lock (this._Queue)
                {
                    // A writer reports 1 even though _ReadCount stays 0 during a write.
                    return this._LockType == AsyncReaderWriterLockType.Write
                        ? 1
                        : this._ReadCount;
                }
            }
        }

        /// <summary>
        /// Gets the current number of pending tasks.
        /// </summary>
        public Int32 PendingCount
        {
            get
            {
                lock (this._Queue)
                {
                    return this._Queue.Count;
                }
            }
        }

        /// <summary>
        /// Asynchronously lock to wait for shared read access.
        /// </summary>
        /// <returns>A task that will complete when read access has been entered.</returns>
        public async Task<IDisposable> LockReadAsync()
        {
            await this.EnterAsync(AsyncReaderWriterLockType.Read);

            return new AsyncReaderWriterLockReleaser(this);
        }

        /// <summary>
        /// Asynchronously lock to wait for shared readonly access to the resource.
        /// </summary>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockReadAsync(CancellationToken cancellationToken)
        {
            await this.EnterAsync(AsyncReaderWriterLockType.Read, cancellationToken);

            return new AsyncReaderWriterLockReleaser(this);
        }

        /// <summary>
        /// Asynchronously lock to wait for shared readonly access to the resource.
        /// </summary>
        /// <param name="timeout">The amount of time to wait for the lock to be entered.</param>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockReadAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            await this.EnterAsync(AsyncReaderWriterLockType.Read, timeout, cancellationToken);

            return new AsyncReaderWriterLockReleaser(this);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive write access.
        /// </summary>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockWriteAsync()
        {
            await this.EnterAsync(AsyncReaderWriterLockType.Write);

            return new AsyncReaderWriterLockReleaser(this);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive write access to the resource.
        /// </summary>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockWriteAsync(CancellationToken cancellationToken)
        {
            await this.EnterAsync(AsyncReaderWriterLockType.Write, cancellationToken);

            return new AsyncReaderWriterLockReleaser(this);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive write access to the resource.
        /// </summary>
        /// <param name="timeout">The amount of time to wait for the lock to be entered.</param>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockWriteAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            await this.EnterAsync(AsyncReaderWriterLockType.Write, timeout, cancellationToken);

            return new AsyncReaderWriterLockReleaser(this);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive write access to the resource.
        /// </summary>
        /// <param name="type">The type of lock to request.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        internal async Task EnterAsync(AsyncReaderWriterLockType type)
        {
            switch (type)
            {
                case AsyncReaderWriterLockType.Read:
                case AsyncReaderWriterLockType.Write:
                    break;
                default:
                    // Only Read and Write are accepted. None would corrupt the state machine.
                    throw new ArgumentOutOfRangeException(nameof(type), "Lock Type must be Read or Write");
            }

            var taskCompletionSource = this.StartWait(type);

            if (taskCompletionSource != null)
            {
                await taskCompletionSource.Task;
            }
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive write access to the resource.
        /// </summary>
        /// <param name="type">The type of lock to request.</param>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        internal async Task EnterAsync(AsyncReaderWriterLockType type, CancellationToken cancellationToken)
        {// Throws on pre-cancellation
            cancellationToken.ThrowIfCancellationRequested();

            // A null result means the lock was granted immediately, so there is nothing to
            // register.
            var tcs = this.StartWait(type);

            if (tcs == null)
            {
                return;
            }
            else using (cancellationToken.Register(() =>
            {
                // Cancelling after a grant has no effect because TrySetCanceled fails. The grant
                // stays, and the caller holds the lock.
                tcs.TrySetCanceled();
            }, false))
                    {
                        await tcs.Task;
                    }
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive write access to the resource.
        /// </summary>
        /// <param name="type">The type of lock to request.</param>
        /// <param name="timeout">The amount of time to wait for the lock to be entered.</param>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        internal async Task EnterAsync(AsyncReaderWriterLockType type, TimeSpan timeout, CancellationToken cancellationToken)
        {// Throws on pre-cancellation
            cancellationToken.ThrowIfCancellationRequested();

            var tcs = this.StartWait(type);

            if (tcs == null)
            {
                return;
            }
            // Throws ArgumentOutOfRangeException for timeout < -1
            else using (var timer = new CancellationTokenSource(timeout))
                using (timer.Token.Register(() =>
                {
                    // Timeout faults the wait. Release sees TrySetComplete fail and undoes the
                    // reader count for an abandoned read request.
                    tcs.TrySetException(new TimeoutException());
                }, false))
                using (cancellationToken.Register(() =>
                {
                    tcs.TrySetCanceled();
                }, false))
                {
                    await tcs.Task;
                }
        }

        /// <summary>
        /// Starts the wait for a token.
        /// </summary>
        /// <param name="type">The type of lock to request.</param>
        protected TaskCompletionSource StartWait(AsyncReaderWriterLockType type)
        {
            lock (this._Queue)
            {
                // When the lock is idle, any request is granted at once and sets the lock mode.
                if (this._LockType == AsyncReaderWriterLockType.None)
                {
                    if (type == AsyncReaderWriterLockType.Read)
                    {
                        this._ReadCount++;
                    }

                    this._LockType = type;

                    return null;
                }

                // A new reader joins active readers only when nobody is queued, so a waiting
                // writer is not starved by later readers.
                if ((this._LockType == AsyncReaderWriterLockType.Read) && (type == AsyncReaderWriterLockType.Read) && (this._Queue.Count == 0))
                {
                    // Zero means no cap. Example: with a cap of 2, a third reader queues while 2
                    // are active.
                    if ((this._ReadCount < this._MaximumReadTasks) || (this._MaximumReadTasks == 0))
                    {
                        this._ReadCount++;

                        return null;
                    }
                }

                if ((this._MaximumPendingTasks != 0) && (this._Queue.Count >= this._MaximumPendingTasks))
                {
                    throw new AsyncLockCountExceededException();
                }

                var request = new LockRequest()
                {
                    LockType = type
                };

                this._Queue.Enqueue(request);

                return request.Source;
            }
        }

        /// <summary>
        /// Notifies the next pending wait handlers of activity change.
        /// </summary>
        private IEnumerable<LockRequest> SchedulePendingTasks()
        {
            // No readers and an empty queue return the lock to idle.
            while ((this._ReadCount == 0) && (this._Queue.Count == 0))
            {
                this._LockType = AsyncReaderWriterLockType.None;

                yield break;
            }

            while (this._Queue.Count > 0)
            {
                var next = this._Queue.Peek();

                if (next.LockType == AsyncReaderWriterLockType.Write)
                {
                    // A writer waits until every active reader has released.
                    if (this._ReadCount > 0)
                    {
                        yield break;
                    }
                    else
                    {
                        // Only one writer is granted, and scheduling stops after it.
                        this._LockType = AsyncReaderWriterLockType.Write;

                        next = this._Queue.Dequeue();

                        yield return next;

                        yield break;
                    }
                }
                else
                {
                    // Readers at the head of the queue are granted in order until a writer or the
                    // cap is reached.
                    this._LockType = AsyncReaderWriterLockType.Read;

                    next = this._Queue.Dequeue();

                    yield return next;

                    // The count is raised after the yield, so ToList must fully enumerate for each
                    // granted reader to be counted.
                    this._ReadCount++;

                    // Stop granting readers once the cap is reached. With no cap, all leading
                    // queued readers are released together.
                    if ((this._ReadCount == this._MaximumReadTasks) && (this._MaximumReadTasks != 0))
                    {
                        yield break;
                    }
                }
            }
        }

        /// <summary>
        /// Releases the lock held for the resource.
        /// </summary>
        internal void Release()
        {
            // The loop repeats when granted waiters had already cancelled or timed out, so their
            // slots pass to the next in line. Only the first pass releases the caller's own hold.
            var first = true;

            while (true)
            {
                List<LockRequest> granted = null;

                lock (this._Queue)
                {
                    if (first && this._LockType == AsyncReaderWriterLockType.None)
                    {
                        throw new Exception("Lock Unlock Mismatch");
                    }

                    if (first && this._LockType == AsyncReaderWriterLockType.Read)
                    {
                        // Read release lowers the count. A write release keeps it at 0 and lets
                        // scheduling pick the next owner.
                        if (--this._ReadCount < 0)
                        {
                            throw new Exception("Lock Unlock Mismatch");
                        }
                    }

                    granted = this.SchedulePendingTasks().ToList();
                    first = false;
                }

                // Sources are completed outside the lock so continuations do not run while the
                // queue is locked.
                var cancelled = granted.Where(request => !request.Source.TrySetComplete()).ToList();

                if (cancelled.Count == 0)
                {
                    return;
                }
                else lock (this._Queue)
                        {
                            // Cancelled readers were counted during scheduling; removing them lets
                            // the next pass treat their slots as released.
                            this._ReadCount -= cancelled.Count(e => e.LockType == AsyncReaderWriterLockType.Read);
                        }
            }
        }
    }
}
