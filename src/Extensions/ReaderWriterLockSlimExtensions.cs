/*
 * Wraps ReaderWriterLockSlim read, upgradeable-read and write locks in disposable tokens meant for
 * a using block. Each token enters its lock mode in the constructor, blocking until granted, and
 * exits that same mode on its first Dispose.
 */
using System;
using System.Threading;

namespace Platform.Extensions
{
    public static class ReaderWriterLockSlimExtensions
    {
        sealed class ReadLockToken : IDisposable
        {
            private ReaderWriterLockSlim _Lock;
            /// <summary>
            /// Chooses which exit call Dispose makes, so it matches the mode the constructor
            /// entered.
            /// </summary>
            private bool _Upgrade;
            public ReadLockToken(ReaderWriterLockSlim obj)
            {
                _Lock = obj;
                _Lock.EnterReadLock();
            }
            public ReadLockToken(ReaderWriterLockSlim obj, bool upgrade)
            {
                _Lock = obj;
                _Upgrade = upgrade;
                if (upgrade == true)
                {
                    _Lock.EnterUpgradeableReadLock();
                }
                else
                {
                    _Lock.EnterReadLock();
                }
            }
            public void Dispose()
            {
                if (_Lock != null)
                {
                    if (_Upgrade)
                        _Lock.ExitUpgradeableReadLock();
                    else
                        _Lock.ExitReadLock();
                    // Clearing the reference makes a second Dispose do nothing instead of exiting
                    // a lock this token no longer holds.
                    _Lock = null;
                }
            }
        }
        sealed class WriteLockToken : IDisposable
        {
            private ReaderWriterLockSlim _Lock;
            public WriteLockToken(ReaderWriterLockSlim obj)
            {
                _Lock = obj;
                _Lock.EnterWriteLock();
            }
            public void Dispose()
            {
                if (_Lock != null)
                {
                    // ReaderWriterLockSlim ties each lock to the thread that took it, so Dispose
                    // must run on that thread.
                    _Lock.ExitWriteLock();
                    _Lock = null;
                }
            }
        }

        public static IDisposable Read(this ReaderWriterLockSlim obj) { return new ReadLockToken(obj); }
        public static IDisposable Write(this ReaderWriterLockSlim obj) { return new WriteLockToken(obj); }
        /// <summary>
        /// While this token is held the same thread may call Write to upgrade, disposing the write
        /// token before this one.
        /// </summary>
        public static IDisposable UpgradableRead(this ReaderWriterLockSlim obj) { return new ReadLockToken(obj, true); }
    }
}
