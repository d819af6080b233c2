/*
 * Tracks reader-writer lock state for one source object: the current mode flags, the number of
 * holders and a FIFO queue of waiters. Acquirers call GetWaiter, which either grants at once or
 * queues a waiter whose completion source is completed later. Release updates the state and then
 * grants queued waiters from the head, in order, while each one can lock. The read limit comes
 * from the owning lock's MaximumReadTasks, and each mode shares one cached releaser.
 */
using System;
using Platform.Extensions;
using System.Collections.Generic;

namespace Platform.Tasks
{
    internal class AsyncReaderWriterLockSubject
    {
        private readonly object _Source;
        private readonly AsyncReaderWriterLock _Locker;
        private AsyncReaderWriterLockReleaser _ReadReleaser;
        private AsyncReaderWriterLockReleaser _WriteReleaser;
        private AsyncReaderWriterLockReleaser _UpgradableReadReleaser;
        private AsyncReaderWriterLockReleaser _DowngradableWriteReleaser;
        private List<AsyncReaderWriterLockWaiter> _Waiters;
        private AsyncReaderWriterLockType _Status;
        /// <summary>
        /// Number of current holders; a downgradable write adds nothing to it, because it runs
        /// inside the upgradable reader's own hold.
        /// </summary>
        private int _ActiveCount;
        /// <summary>
        /// Queue length limit; zero means no limit.
        /// </summary>
        private int _MaximumPendingCount;

        internal AsyncReaderWriterLockSubject(AsyncReaderWriterLock locker, object source, int maxCount)
        {
            _Locker = locker;
            _Source = source;
            _MaximumPendingCount = maxCount;
        }

        internal int ActiveCount => _ActiveCount;

        internal int PendingCount => _Waiters?.Count ?? 0;

        internal AsyncReaderWriterLockType Status => _Status;

        internal AsyncReaderWriterLock Locker => _Locker;

        internal object Source => _Source;


        private bool CanLock(AsyncReaderWriterLockType type)
        {
            switch (type)
            {
                case AsyncReaderWriterLockType.Read:
                    // Readers may join any state without the Write flag, up to MaximumReadTasks
                    // holders; a MaximumReadTasks of zero lifts the limit.
                    return !_Status.HasFlag(AsyncReaderWriterLockType.Write) && (_ActiveCount < _Locker.MaximumReadTasks || _Locker.MaximumReadTasks == 0);

                case AsyncReaderWriterLockType.UpgradableRead:
                    // Has the same limits as Read, and is also refused while the Changable flag is
                    // set.
                    if (!_Status.HasFlag(AsyncReaderWriterLockType.Write))
                        if (_ActiveCount < _Locker.MaximumReadTasks || _Locker.MaximumReadTasks == 0)
                            return !_Status.HasFlag(AsyncReaderWriterLockType.Changable);
                    return false;

                case AsyncReaderWriterLockType.Write:
                    // A writer needs status None, meaning there are no holders of any kind.
                    return _Status == AsyncReaderWriterLockType.None;

                case AsyncReaderWriterLockType.DowngradableWrite:
                    // An upgrade is allowed only while the upgradable reader is the sole holder;
                    // with ActiveCount 2 it fails and the request is queued.
                    return _Status == AsyncReaderWriterLockType.UpgradableRead && _ActiveCount == 1;

                default:
                    return false;
            }
        }

        private void SetLock(AsyncReaderWriterLockType type)
        {
            switch (type)
            {
                case AsyncReaderWriterLockType.Read:
                    _Status |= AsyncReaderWriterLockType.Read;
                    _ActiveCount++;
                    break;
                case AsyncReaderWriterLockType.Write:
                case AsyncReaderWriterLockType.UpgradableRead:
                    _Status = type;
                    _ActiveCount++;
                    break;
                case AsyncReaderWriterLockType.DowngradableWrite:
                    _Status = AsyncReaderWriterLockType.DowngradableWrite;
                    break;
                default:
                    break;
            }
        }

        private void Unlock(AsyncReaderWriterLockType type)
        {
            switch (type)
            {
                case AsyncReaderWriterLockType.Read:
                    if (--_ActiveCount == 0)
                        _Status = AsyncReaderWriterLockType.None;
                    break;
                case AsyncReaderWriterLockType.Write:
                    _Status = AsyncReaderWriterLockType.None;
                    _ActiveCount = 0;
                    break;
                case AsyncReaderWriterLockType.UpgradableRead:
                    // If plain readers remain after the upgradable reader leaves, the status falls
                    // back to Read for them.
                    if (--_ActiveCount == 0)
                        _Status = AsyncReaderWriterLockType.None;
                    else
                        _Status = AsyncReaderWriterLockType.Read;
                    break;
                case AsyncReaderWriterLockType.DowngradableWrite:
                    // Ending an upgrade returns to upgradable-read mode and leaves the reader's
                    // count untouched.
                    _Status = AsyncReaderWriterLockType.UpgradableRead;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns null when the lock is granted at once; otherwise returns a queued waiter to
        /// await. A non-empty queue blocks immediate grants even when the mode would allow one, so
        /// waiters are never overtaken. The one exception is the upgrade of the upgradable reader:
        /// queued waiters wait for that reader to leave, so it goes first.
        /// </summary>
        internal AsyncReaderWriterLockWaiter GetWaiter(AsyncReaderWriterLockType type)
        {
            var upgrade = type == AsyncReaderWriterLockType.DowngradableWrite;
            if ((PendingCount == 0 || upgrade) && CanLock(type))
            {
                SetLock(type);
                return null;
            }

            if (_Waiters == null)
                _Waiters = new List<AsyncReaderWriterLockWaiter>();
            // For example, with a limit of 2 and two waiters queued, a third request throws before
            // any waiter is created.
            if (_MaximumPendingCount != 0 && _Waiters.Count >= _MaximumPendingCount)
                throw new AsyncLockCountExceededException();
            var waiter = new AsyncReaderWriterLockWaiter(this, type);
            _Waiters.Insert(upgrade ? 0 : _Waiters.Count, waiter);
            return waiter;
        }

        internal AsyncReaderWriterLockReleaser GetReleaser(AsyncReaderWriterLockType type)
        {
            // Releasers are created lazily, one per mode, and reused by every holder of that mode;
            // an unknown mode yields null.
            switch (type)
            {
                case AsyncReaderWriterLockType.Read:
                    return _ReadReleaser = _ReadReleaser ?? new AsyncReaderWriterLockReleaser(this, type);
                case AsyncReaderWriterLockType.UpgradableRead:
                    return _UpgradableReadReleaser = _UpgradableReadReleaser ?? new AsyncReaderWriterLockReleaser(this, type);
                case AsyncReaderWriterLockType.Write:
                    return _WriteReleaser = _WriteReleaser ?? new AsyncReaderWriterLockReleaser(this, type);
                case AsyncReaderWriterLockType.DowngradableWrite:
                    return _DowngradableWriteReleaser = _DowngradableWriteReleaser ?? new AsyncReaderWriterLockReleaser(this, type);
                default:
                    return null;
            }
        }

        internal bool CancelWaiter(AsyncReaderWriterLockWaiter waiter)
        {
            // Returns false when the waiter is no longer queued, for instance because it was
            // already granted.
            return _Waiters.Remove(waiter);
        }

        private IEnumerable<TaskCompletionSource> ReleasePendingLocks()
        {
            // Grants strictly from the head and stops at the first waiter that cannot lock, so
            // readers behind a blocked writer keep waiting. For example, with a queue of [Write,
            // Read], the last reader leaving grants the writer; Read is then refused because Write
            // is set.
            while (PendingCount > 0)
            {
                var waiter = _Waiters[0];
                if (!CanLock(waiter.Type))
                    break;
                _Waiters.RemoveAt(0);
                SetLock(waiter.Type);
                // The sequence is lazy, so each waiter is removed and its lock set only as
                // enumeration reaches it.
                yield return waiter.TaskCompletionSource;
            }
        }

        internal void Release(AsyncReaderWriterLockType type)
        {
            Unlock(type);
            // Unlock must run first so that CanLock sees the freed state while the queue is
            // drained.
            ReleasePendingLocks().ForEach(s => s.SetComplete());
        }
    }
}
