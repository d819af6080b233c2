#region using directives

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Tasks
{
    /// <summary>
    /// Provides an async multi-index limiter which restricts multiple indexes. Each index has read lock until count is met, then a write lock becomes available.
    /// Only once a write task completes will more read tasks be scheduled for the index.
    /// </summary>
    public class AsyncNamedLock
    {
        /// <summary>
        /// An object to use as a subject when a subject is not supplied.
        /// </summary>
        private static readonly Object DefaultKey = new Object();

        /// <summary>
        /// Initializes the limiter to the specified maximum count of read tasks.
        /// </summary>
        /// <param name="maximumReadTasks">The maximum number of read tasks to process concurrently for each index. If this value is 0, all tasks will be read tasks.</param>
        /// <param name="maximumPendingTasks">The maximum number of tasks to allow any index to have pending. If this value is 0, no limit.</param>
        public AsyncNamedLock(Int32 maximumReadTasks = 0, Int32 maximumPendingTasks = 0)
        {
            if (maximumReadTasks < 0)
            {
                // The name passed is "count", not the parameter name.
                throw new ArgumentOutOfRangeException("count");
            }

            this._MaximumReadTasks = maximumReadTasks;
            this._MaximumPendingTasks = maximumPendingTasks;
            this._Subjects = new Dictionary<object, AsyncReaderWriterLock>();
        }

        /// <summary>
        /// The maximum number of read tasks to process concurrently per key.
        /// </summary>
        public Int32 MaximumReadTasks => this._MaximumReadTasks;

        private readonly Int32 _MaximumReadTasks;
        private readonly Int32 _MaximumPendingTasks;

        /// <summary>
        /// Entries are added per key and removed when the key's lock is left idle. Entering takes
        /// the entry and its place in the lock under this map's lock, so an entry being entered is
        /// never removed.
        /// </summary>
        private readonly Dictionary<Object, AsyncReaderWriterLock> _Subjects;

        private AsyncReaderWriterLock GetOrCreateSubject(Object index)
        {
            lock (this._Subjects)
            {
                // A null key maps to the shared DefaultKey, so null subjects all contend on one
                // lock.
                if (!this._Subjects.TryGetValue(index ?? DefaultKey, out var subject))
                {
                    // Each key gets a lock with the reader cap and pending limit given to the constructor.
                    this._Subjects[index ?? DefaultKey] = subject = new AsyncReaderWriterLock(this._MaximumReadTasks, this._MaximumPendingTasks);
                }

                return subject;
            }
        }

        /// <summary>
        /// Gets the current state of the default resource. State may be none, read, or write.
        /// </summary>
        public AsyncReaderWriterLockType State => this.GetOrCreateSubject(null).State;

        /// <summary>
        /// Gets the current number of read tasks active for the default resource. If the active state is write, the value is always 1.
        /// </summary>
        public Int32 ActiveCount => this.GetOrCreateSubject(null).ActiveCount;

        /// <summary>
        /// Gets the current number of pending tasks for the default resource.
        /// </summary>
        public Int32 PendingCount => this.GetOrCreateSubject(null).PendingCount;

        /// <summary>
        /// Asynchronously lock to wait for shared readonly access to a resource.
        /// </summary>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockReadAsync(Object subject = null)
        {
            // Never throws a timeout; it waits until read access is granted.
            return await this.EnterAsync(subject, AsyncReaderWriterLockType.Read);
        }

        /// <summary>
        /// Asynchronously lock to wait for shared readonly access to a resource.
        /// </summary>
        /// <param name="subject">The index of the resource to wait on.</param>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockReadAsync(Object subject, CancellationToken cancellationToken)
        {
            return await this.EnterAsync(subject, AsyncReaderWriterLockType.Read, cancellationToken);
        }

        /// <summary>
        /// Asynchronously lock to wait for shared readonly access to a resource.
        /// </summary>
        public async Task<IDisposable> LockReadAsync(CancellationToken cancellationToken)
        {
            return await this.EnterAsync(null, AsyncReaderWriterLockType.Read, cancellationToken);
        }

        /// <summary>
        /// Asynchronously lock to wait for shared readonly access to a resource.
        /// </summary>
        public async Task<IDisposable> LockReadAsync(Object subject, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Timeout expiry surfaces as TimeoutException from the per-key lock.
            return await this.EnterAsync(subject, AsyncReaderWriterLockType.Read, timeout, cancellationToken);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive write access to a resource.
        /// </summary>
        public async Task<IDisposable> LockWriteAsync(Object subject = null)
        {
            return await this.EnterAsync(subject, AsyncReaderWriterLockType.Write);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive write access to a resource.
        /// </summary>
        /// <param name="subject">The index of the resource to wait on.</param>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockWriteAsync(Object subject, CancellationToken cancellationToken)
        {
            return await this.EnterAsync(subject, AsyncReaderWriterLockType.Write, cancellationToken);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive write access to a resource.
        /// </summary>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> LockWriteAsync(CancellationToken cancellationToken)
        {
            return await this.EnterAsync(null, AsyncReaderWriterLockType.Write, cancellationToken);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive write access to a resource.
        /// </summary>
        public async Task<IDisposable> LockWriteAsync(Object subject, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return await this.EnterAsync(subject, AsyncReaderWriterLockType.Write, timeout, cancellationToken);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive access to a resource.
        /// </summary>
        /// <param name="source">The item with which to lock against.</param>
        /// <param name="type">The type of lock to request.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> EnterAsync(Object source, AsyncReaderWriterLockType type)
        {
            // The releaser is created only after entry succeeds. A cancelled or failed wait
            // returns no releaser, so nothing gets released twice.
            Task entered;
            lock (this._Subjects) entered = this.GetOrCreateSubject(source).EnterAsync(type);
            await entered;

            return new AsyncNamedLockReleaser(this, source);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive access to a resource.
        /// </summary>
        /// <param name="source">The item with which to lock against.</param>
        /// <param name="type">The type of lock to request.</param>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> EnterAsync(Object source, AsyncReaderWriterLockType type, CancellationToken cancellationToken)
        {
            Task entered;
            lock (this._Subjects) entered = this.GetOrCreateSubject(source).EnterAsync(type, cancellationToken);
            await entered;

            return new AsyncNamedLockReleaser(this, source);
        }

        /// <summary>
        /// Asynchronously lock to wait for exclusive access to a resource.
        /// </summary>
        /// <param name="source">The item with which to lock against.</param>
        /// <param name="type">The type of lock to request.</param>
        /// <param name="timeout">The amount of time to wait for the lock to be entered.</param>
        /// <param name="cancellationToken">The token for which cancellation will be observed.</param>
        /// <returns>A task that will complete when exclusive access has been entered.</returns>
        public async Task<IDisposable> EnterAsync(Object source, AsyncReaderWriterLockType type, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Task entered;
            lock (this._Subjects) entered = this.GetOrCreateSubject(source).EnterAsync(type, timeout, cancellationToken);
            await entered;

            return new AsyncNamedLockReleaser(this, source);
        }

        /// <summary>
        /// Releases the lock held for the resource.
        /// </summary>
        internal void Exit(Object source)
        {
            // Looking the key up again recreates the entry if absent. Exit on a never-locked key
            // throws the mismatch exception.
            var subject = this.GetOrCreateSubject(source);
            subject.Release();
            lock (this._Subjects)
            {
                // Only this key's own idle lock is dropped, not one made for the key since.
                if (subject.State == AsyncReaderWriterLockType.None && subject.PendingCount == 0 && this._Subjects.TryGetValue(source ?? DefaultKey, out var current) && current == subject)
                {
                    this._Subjects.Remove(source ?? DefaultKey);
                }
            }
        }
    }
}
