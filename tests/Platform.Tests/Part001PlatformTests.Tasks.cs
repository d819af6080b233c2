/*
 * Tests, as xUnit facts, for the retry and loop helpers, the async locks, events and schedulers,
 * and the small service classes of Platform.Tasks, Platform.Threading (as Th) and
 * Platform.Services. Each fact drives the real type and asserts the order, counts or states it
 * expects. Most awaits go through Within, which fails the test after five seconds instead of
 * letting a stuck task hang the run. Several facts run the same scenario against a Platform.Tasks
 * type and its Th counterpart through shared helpers, so changing a helper changes the expectation
 * for both. The ServiceLocator fact changes static state and puts the previous provider back in
 * finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Platform.Extensions;
using Platform.Services;
using Platform.Services.Handlers;
using Platform.Tasks;
using Xunit;
using Th = Platform.Threading;

namespace Platform.Tests
{
    public partial class Part001PlatformTests
    {
        /// <summary>
        /// Ms20 is the shortest retry delay and the timeout that must expire while a lock or event
        /// is still held, so it stays well below Within's 5000 ms limit.
        /// </summary>
        private static readonly TimeSpan Ms20 = TimeSpan.FromMilliseconds(20);

        /// <summary>
        /// Task.WhenAny returns whichever task finishes first. If the 5000 ms delay wins,
        /// Assert.Same fails, so a hung task fails the test. The second await rethrows the task's
        /// own exception or cancellation, which the Assert.Throws callers depend on.
        /// </summary>
        private static async Task Within(Task task)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(5000)));
            await task;
        }

        /// <summary>
        /// Applies the time limit through the untyped overload first, then returns the result.
        /// Awaiting the task again is immediate because it has already completed.
        /// </summary>
        private static async Task<T> Within<T>(Task<T> task)
        {
            await Within((Task)task);
            return await task;
        }

        // Fails three times from one throw site, then succeeds; records when each call happened.
        private static Func<Task> FailThreeTimes(List<long> calls, Stopwatch clock) => () =>
        {
            // The time is added before the check, so failing attempts are recorded too. After the
            // add, calls 1, 2 and 3 see Count below 4 and throw the same message, and the fourth
            // returns.
            calls.Add(clock.ElapsedMilliseconds);
            if (calls.Count < 4) throw new InvalidOperationException("boom");
            return Task.CompletedTask;
        };

        [Fact]
        public async Task RetryTask_RetriesWithDoublingDelayUntilSuccess()
        {
            // The expected trace with MinimumDelay 20 ms doubling each time, all under the 1 s
            // maximum: attempts at about 0, 20, 60 and 140 ms. Cleanup is counted after each of
            // the three failures, and recovery once, after the fourth call succeeds.
            var calls = new List<long>();
            int errors = 0, recoveries = 0, cleanups = 0;
            var settings = new RetryTaskSettings
            {
                MinimumDelay = Ms20, MaximumDelay = TimeSpan.FromSeconds(1),
                ErrorLogger = e => errors++, RecoveryLogger = () => recoveries++,
                Cleanup = () => { cleanups++; return Task.CompletedTask; }
            };

            // The stopwatch starts here, so the recorded times are relative to the retry call.
            await Within(RetryTask.RetryAsync(FailThreeTimes(calls, Stopwatch.StartNew()), settings));

            // 20, 40, 80 ms between the calls; the same error is logged once.
            Assert.Equal((4, 1, 1, 3), (calls.Count, errors, recoveries, cleanups));
            // The third gap is 20 ms doubled twice, 80 ms. The bound of 70 leaves 10 ms for timer
            // granularity.
            Assert.True(calls[3] - calls[2] >= 70, $"last delay {calls[3] - calls[2]} ms");
        }

        [Fact]
        public async Task ThreadingRetryTask_RetriesWithDoublingDelayUntilSuccess()
        {
            var calls = new List<long>();
            int errors = 0, recoveries = 0;
            // The Th settings set no Cleanup, so only error and recovery logs are counted. The
            // rest matches the Platform.Tasks test above.
            var settings = new Th.RetryTaskSettings
            {
                MinimumDelay = Ms20, MaximumDelay = TimeSpan.FromSeconds(1),
                ErrorLogger = e => errors++, RecoveryLogger = () => recoveries++
            };

            await Within(Th.RetryTask.RetryAsync(FailThreeTimes(calls, Stopwatch.StartNew()), settings));

            Assert.Equal((4, 1, 1), (calls.Count, errors, recoveries));
            Assert.True(calls[3] - calls[2] >= 70, $"last delay {calls[3] - calls[2]} ms");
        }

        [Fact]
        public async Task RetryTask_CancellationAndDistinctErrors()
        {
            var calls = 0;
            Func<Task> failing = () => { calls++; throw new InvalidOperationException("x"); };

            // Cancelled before an attempt: throws, the action never runs.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(RetryTask.RetryAsync(failing, null, new CancellationToken(true))));
            Assert.Equal(0, calls);

            // Cancelled during the back-off: returns normally.
            using (var cts = new CancellationTokenSource())
            {
                // The action cancels the token itself, then fails, so the cancellation lands in
                // the 10 s back-off. Finishing inside Within's 5 s shows the delay was cut short.
                // calls staying at 1 shows there was no second attempt.
                await Within(RetryTask.RetryAsync(() => { cts.Cancel(); return failing(); }, new RetryTaskSettings { MinimumDelay = TimeSpan.FromSeconds(10) }, cts.Token));
            }
            Assert.Equal(1, calls);

            // Cancellation thrown by the action: cleanup runs, then it is rethrown without a retry.
            var cleaned = 0;
            // No token is cancelled here. The action throws OperationCanceledException itself, and
            // ThrowsAsync checks the exact type, so the exception must come out unchanged after
            // the single cleanup.
            var settings = new RetryTaskSettings { Cleanup = () => { cleaned++; return Task.CompletedTask; } };
            await Assert.ThrowsAsync<OperationCanceledException>(() => Within(RetryTask.RetryAsync(() => throw new OperationCanceledException(), settings)));
            Assert.Equal(1, cleaned);

            // Different errors are each logged.
            var logged = new List<string>();
            // The first call throws "a", the second "b", and the third succeeds. Because the
            // messages differ, each is logged, unlike the repeated "boom" in the doubling tests,
            // which is logged once. The 1 ms delay keeps the two back-offs short.
            var messages = new Queue<string>(new[] { "a", "b" });
            await Within(RetryTask.RetryAsync(
                () => messages.Count > 0 ? throw new InvalidOperationException(messages.Dequeue()) : Task.CompletedTask,
                new RetryTaskSettings { MinimumDelay = TimeSpan.FromMilliseconds(1), ErrorLogger = e => logged.Add(e.Message) }));
            Assert.Equal(new[] { "a", "b" }, logged);
        }

        // Pass 1 and 4 fail at one site, 2 asks for a restart, 3 and 5 succeed, 6 succeeds and cancels.
        private static Func<Task> LoopWorker(CancellationTokenSource cts, Func<Exception> restart)
        {
            // pass lives in the closure and survives between calls. Each call to LoopWorker starts
            // a new sequence, so the two loop tests don't share it.
            var pass = 0;
            return () =>
            {
                switch (++pass)
                {
                    case 1: case 4: throw new InvalidOperationException("boom");
                    case 2: throw restart();
                    // Pass 6 cancels and then returns normally, so the loop meets the cancellation
                    // after a successful pass, not through an exception.
                    case 6: cts.Cancel(); break;
                }
                return Task.CompletedTask;
            };
        }

        // Recovery is logged once per recovery, so the same error after it is logged again.
        private const string LoopLog = "start,clean,err,restart,clean,rec,clean,err,rec,clean,stop";

        [Fact]
        public async Task RepeatingTask_LoopsWithCleanupRestartAndRecoveryLogging()
        {
            // Against LoopLog, the expected log has err twice (passes 1 and 4), restart once (pass
            // 2), rec twice (after passes 3 and 5) and clean four times, and ends with stop once
            // pass 6 has cancelled.
            var log = new List<string>();
            using var cts = new CancellationTokenSource();
            var settings = new RepeatingTaskSettings
            {
                RetryDelay = TimeSpan.FromMilliseconds(10),
                StartedLogger = () => log.Add("start"), StoppedLogger = () => log.Add("stop"),
                ErrorLogger = e => log.Add("err"), RestartLogger = e => log.Add("restart"), RecoveryLogger = () => log.Add("rec"),
                CleanupTask = () => { log.Add("clean"); return Task.CompletedTask; },
                WorkerTask = LoopWorker(cts, () => new TaskRestartException())
            };

            await Within(RepeatingTask.LoopAsync(settings, cts.Token));

            Assert.Equal(LoopLog, string.Join(",", log));
        }

        [Fact]
        public async Task ThreadingLoopTask_LoopsWithCleanupRestartAndRecoveryLogging()
        {
            var log = new List<string>();
            using var cts = new CancellationTokenSource();
            var settings = new Th.LoopTaskSettings
            {
                RetryDelay = TimeSpan.FromMilliseconds(10),
                StartedLogger = () => log.Add("start"), StoppedLogger = () => log.Add("stop"),
                ErrorLogger = e => log.Add("err"), RestartLogger = e => log.Add("restart"), RecoveryLogger = () => log.Add("rec"),
                CleanupTask = () => { log.Add("clean"); return Task.CompletedTask; },
                WorkerTask = LoopWorker(cts, () => new Th.TaskRestartException())
            };

            // Same worker sequence and the same expected log as the RepeatingTask test, built with
            // Th.TaskRestartException for pass 2.
            await Within(Th.LoopTask.LoopAsync(settings, cts.Token));

            Assert.Equal(LoopLog, string.Join(",", log));
        }

        [Fact]
        public async Task RepeatingAndLoopTask_RetryAfterTheWorkersOwnCancellation()
        {
            // A cancellation of the worker's own, as from a timeout, is an error: logged, then the pass is retried.
            foreach (var threading in new[] { false, true })
            {
                var log = new List<string>();
                using var cts = new CancellationTokenSource();
                var pass = 0;
                // Pass 1 throws OperationCanceledException while cts is still live. Pass 2 cancels
                // cts and succeeds. That gives the expected err for pass 1, rec for pass 2, then
                // stop.
                Func<Task> worker = () => { if (++pass == 1) throw new OperationCanceledException(); cts.Cancel(); return Task.CompletedTask; };
                Action<Exception> error = e => log.Add("err");
                Action recovery = () => log.Add("rec"), stopped = () => log.Add("stop");
                await Within(threading
                    ? Th.LoopTask.LoopAsync(new Th.LoopTaskSettings { RetryDelay = Ms20, ErrorLogger = error, RecoveryLogger = recovery, StoppedLogger = stopped, WorkerTask = worker }, cts.Token)
                    : RepeatingTask.LoopAsync(new RepeatingTaskSettings { RetryDelay = Ms20, ErrorLogger = error, RecoveryLogger = recovery, StoppedLogger = stopped, WorkerTask = worker }, cts.Token));
                Assert.Equal("err,rec,stop", string.Join(",", log));
            }
        }

        [Fact]
        public async Task RepeatingTask_SwallowsCleanupErrorsAndStopsWhenCancelledDuringDelay()
        {
            var log = new List<string>();
            using var cts = new CancellationTokenSource();
            var settings = new RepeatingTaskSettings
            {
                RetryDelay = TimeSpan.FromSeconds(10),
                StartedLogger = () => log.Add("start"), StoppedLogger = () => log.Add("stop"), ErrorLogger = e => { log.Add(e.Message); cts.Cancel(); },
                CleanupTask = () => throw new InvalidOperationException("cleanup"),
                WorkerTask = () => throw new InvalidOperationException("work")
            };

            await Within(RepeatingTask.LoopAsync(settings, cts.Token));

            Assert.Equal("start,work,stop", string.Join(",", log));
        }

        [Fact]
        public async Task AsyncMonitorAndSemaphore_GrantInQueueOrder()
        {
            var monitor = new AsyncMonitor();
            var first = await Within(monitor.LockAsync());
            // second and third queue while first holds the monitor.
            var second = monitor.LockAsync();
            var third = monitor.LockAsync(CancellationToken.None);
            Assert.False(second.IsCompleted || third.IsCompleted);

            // Releasing first must grant second and leave third waiting: one holder at a time,
            // granted in request order.
            first.Dispose();
            var held = await Within(second);
            Assert.False(third.IsCompleted);
            held.Dispose();
            (await Within(third)).Dispose();
            Assert.False(monitor.IsBussy);

            // Two slots: a and b are granted at once and c waits. Releasing a hands its slot to c,
            // so IsBussy stays true until b and cHeld are both released.
            var semaphore = new AsyncSemaphore(2);
            var a = await Within(semaphore.LockAsync());
            var b = await Within(semaphore.LockAsync());
            var c = semaphore.LockAsync();
            Assert.False(c.IsCompleted);
            a.Dispose();
            var cHeld = await Within(c);
            Assert.True(semaphore.IsBussy);
            b.Dispose();
            cHeld.Dispose();
            Assert.False(semaphore.IsBussy);
        }

        [Fact]
        public async Task AsyncMonitorAndSemaphore_TimeoutAndCancelledWaitersAreSkipped()
        {
            var monitor = new AsyncMonitor();
            var held = await Within(monitor.LockAsync());
            // held is never released during the 20 ms, so this request ends in TimeoutException
            // rather than completing.
            await Assert.ThrowsAsync<TimeoutException>(() => Within(monitor.LockAsync(Ms20, CancellationToken.None)));
            using (var cts = new CancellationTokenSource())
            {
                var cancelled = monitor.LockAsync(cts.Token);
                cts.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(cancelled));
            }
            held.Dispose();
            Assert.False(monitor.IsBussy);
            // With the timed-out and cancelled requests gone, a new LockAsync completes at once.
            // They were dropped from the queue, not handed the lock.
            Assert.True(monitor.LockAsync().IsCompleted);

            var semaphore = new AsyncSemaphore(1);
            var slot = await Within(semaphore.LockAsync());
            // The same timeout rule for the semaphore: its single slot is held by slot during the
            // 20 ms wait.
            await Assert.ThrowsAsync<TimeoutException>(() => Within(semaphore.LockAsync(Ms20, CancellationToken.None)));
            slot.Dispose();
            Assert.False(semaphore.IsBussy);
        }

        [Fact]
        public async Task AsyncReaderWriterLock_ReadersShareAndQueueBehindWaitingWriter()
        {
            var rw = new AsyncReaderWriterLock();
            var r1 = await Within(rw.LockReadAsync());
            var r2 = await Within(rw.LockReadAsync(CancellationToken.None));
            var w = rw.LockWriteAsync();
            // r3 comes after the waiting writer, and the test expects it to queue even though
            // readers hold the lock. New readers don't get past a queued writer.
            var r3 = rw.LockReadAsync();
            Assert.False(w.IsCompleted || r3.IsCompleted);
            // Read state with r1 and r2 active, and w and r3 pending.
            Assert.Equal((AsyncReaderWriterLockType.Read, 2, 2), (rw.State, rw.ActiveCount, rw.PendingCount));

            r1.Dispose();
            r2.Dispose();
            // The writer is granted only after both readers release. r3 keeps waiting while the
            // writer holds.
            var writer = await Within(w);
            Assert.Equal((AsyncReaderWriterLockType.Write, 1), (rw.State, rw.ActiveCount));
            Assert.False(r3.IsCompleted);

            writer.Dispose();
            (await Within(r3)).Dispose();
            Assert.Equal(AsyncReaderWriterLockType.None, rw.State);
        }

        [Fact]
        public async Task AsyncReaderWriterLock_AbandonedReadersAreReleasedOnce()
        {
            // A cancelled queued read: the writer's release neither throws nor leaves a reader counted.
            var rw = new AsyncReaderWriterLock();
            var writer = await Within(rw.LockWriteAsync());
            using (var cts = new CancellationTokenSource())
            {
                var read = rw.LockReadAsync(cts.Token);
                cts.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(read));
            }
            writer.Dispose();
            // After the writer's release the lock is free and no reader is counted, so the
            // cancelled read was never granted.
            Assert.Equal((AsyncReaderWriterLockType.None, 0), (rw.State, rw.ActiveCount));

            // A timed-out read queued before a live one: the live reader holds the lock as the only reader.
            writer = await Within(rw.LockWriteAsync());
            // This read times out while the writer holds. live is queued behind it and must still
            // be served.
            var expired = rw.LockReadAsync(Ms20, CancellationToken.None);
            var live = rw.LockReadAsync();
            await Assert.ThrowsAsync<TimeoutException>(() => Within(expired));
            writer.Dispose();
            var reader = await Within(live);
            Assert.Equal((AsyncReaderWriterLockType.Read, 1), (rw.State, rw.ActiveCount));
            // A new write request waits behind the single live reader. After that reader is
            // released, the state becomes Write, because the pending writer was granted.
            Assert.False(rw.LockWriteAsync().IsCompleted);
            reader.Dispose();
            Assert.Equal(AsyncReaderWriterLockType.Write, rw.State);
        }

        [Fact]
        public void AsyncReaderWriterLockSubject_UpgradeGoesAheadOfQueuedWaiters()
        {
            // The subject type is not public, so it is found by name and built through its
            // non-public constructor with the arguments shown.
            var type = typeof(AsyncReaderWriterLock).Assembly.GetType("Platform.Tasks.AsyncReaderWriterLockSubject");
            var subject = type.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0].Invoke(new object[] { new AsyncReaderWriterLock(), "key", 0 });
            // enter treats a null waiter as granted at once and otherwise waits on the waiter's
            // TaskCompletionSource task. leave disposes the releaser for the given lock type.
            Func<AsyncReaderWriterLockType, Task> enter = t => (Task)subject.InvokeMethod("GetWaiter", t)?.GetPropertyValue("TaskCompletionSource.Task") ?? Task.CompletedTask;
            Action<AsyncReaderWriterLockType> leave = t => ((IDisposable)subject.InvokeMethod("GetReleaser", t)).Dispose();
            // DowngradableWrite is used here as the upgrade taken by the holder of the upgradable
            // read.
            var (read, upgradable, write, upgraded) = (AsyncReaderWriterLockType.Read, AsyncReaderWriterLockType.UpgradableRead, AsyncReaderWriterLockType.Write, AsyncReaderWriterLockType.DowngradableWrite);

            // The writer waits for the upgradable reader to leave, so the upgrade must not wait behind it.
            Assert.True(enter(upgradable).IsCompleted && enter(read).IsCompleted);
            // The writer queues behind the upgradable and plain readers. The upgrade then queues
            // after it while the plain reader still holds.
            var writer = enter(write);
            var upgrade = enter(upgraded);
            // Once the plain reader leaves, the upgrade is granted ahead of the earlier writer.
            // Waiting behind that writer would never end, because the writer needs the upgradable
            // reader to leave first.
            leave(read);
            Assert.True(upgrade.IsCompleted);
            Assert.False(writer.IsCompleted);
            leave(upgraded);
            leave(upgradable);
            // The writer is granted only after both the upgrade and the upgradable read are
            // released.
            Assert.True(writer.IsCompleted);
            leave(write);

            // With the upgradable reader alone, the upgrade is granted at once.
            Assert.True(enter(upgradable).IsCompleted);
            // Here the writer is queued but no plain reader holds, so the upgrade requested after
            // it is granted immediately.
            writer = enter(write);
            Assert.True(enter(upgraded).IsCompleted);
            leave(upgraded);
            leave(upgradable);
            Assert.True(writer.IsCompleted);
        }

        [Fact]
        public async Task AsyncReaderWriterLock_ReaderAndPendingLimits()
        {
            var rw = new AsyncReaderWriterLock(maximumReadTasks: 2, maximumPendingTasks: 1);
            await Within(rw.LockReadAsync());
            await Within(rw.LockReadAsync());
            // With at most two readers, the third read waits and takes the single pending place.
            Assert.False(rw.LockReadAsync().IsCompleted);
            // With the pending place full, the write fails at once with
            // AsyncLockCountExceededException instead of queueing. PendingCount stays 1, so the
            // rejected request was not added.
            await Assert.ThrowsAsync<AsyncLockCountExceededException>(() => Within(rw.LockWriteAsync(CancellationToken.None)));
            Assert.Equal(1, rw.PendingCount);
        }

        [Fact]
        public async Task AsyncNamedLock_LocksPerKey()
        {
            var named = new AsyncNamedLock();
            var a = await Within(named.LockWriteAsync("a"));
            // A different key is an independent lock, so "b" is granted while "a" is held.
            Assert.True(named.LockWriteAsync("b").IsCompleted);

            var read = await Within(named.LockReadAsync("k"));
            var write = named.LockWriteAsync("k", CancellationToken.None);
            Assert.False(write.IsCompleted);
            read.Dispose();
            (await Within(write)).Dispose();
            a.Dispose();

            // The test expects this write, entered with a null key, to block the keyless
            // LockReadAsync and to leave exactly one pending request.
            var shared = await Within(named.EnterAsync(null, AsyncReaderWriterLockType.Write));
            Assert.Equal(AsyncReaderWriterLockType.Write, named.State);
            Assert.False(named.LockReadAsync(CancellationToken.None).IsCompleted);
            Assert.Equal(1, named.PendingCount);
        }

        /// <summary>
        /// NoInlining keeps key's only strong reference in this frame, which ends on return. If the
        /// method were inlined, the caller's frame could keep key reachable and IsAlive would stay
        /// true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference LockAndReleaseNewKey(AsyncNamedLock named)
        {
            var key = new object();
            named.LockWriteAsync(key).GetAwaiter().GetResult().Dispose();
            return new WeakReference(key);
        }

        [Fact]
        public void AsyncNamedLock_KeepsNoReleasedKey()
        {
            var named = new AsyncNamedLock();
            var key = LockAndReleaseNewKey(named);
            // Collect, run finalizers, then collect again, so objects freed only after
            // finalization are gone too.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            // A dead key means the named lock kept no strong reference to it once the lock was
            // released.
            Assert.False(key.IsAlive);
            // Keeps named reachable until after the check, so the key's collection can't be put
            // down to the whole lock being collected.
            GC.KeepAlive(named);
        }

        [Fact]
        public async Task AsyncNamedLock_AppliesLimitsToEachKey()
        {
            var named = new AsyncNamedLock(maximumReadTasks: 1, maximumPendingTasks: 1);
            await Within(named.LockReadAsync("k"));
            // With one reader allowed per key, the second read on "k" waits and fills k's single
            // pending place.
            Assert.False(named.LockReadAsync("k").IsCompleted);
            // "other" has its own limits, so it is unaffected by k's full reader and pending
            // counts.
            Assert.True(named.LockReadAsync("other").IsCompleted);
            await Assert.ThrowsAsync<AsyncLockCountExceededException>(() => Within(named.LockWriteAsync("k")));
        }

        [Fact]
        public async Task AsyncResetEvents_SignalWaiters()
        {
            var auto = new AsyncAutoResetEvent();
            auto.Set();
            // The second Set adds nothing. After one wait consumes the signal, the next timed wait
            // returns false instead of throwing.
            auto.Set();
            await Within(auto.WaitAsync());
            Assert.False(await auto.WaitAsync(Ms20, CancellationToken.None));

            var w1 = auto.WaitAsync();
            var w2 = auto.WaitAsync(CancellationToken.None);
            // One Set releases only the earliest waiter, w1. w2 keeps waiting until PulseAll,
            // which leaves the event unset afterwards.
            auto.Set();
            await Within(w1);
            Assert.False(w2.IsCompleted);
            auto.PulseAll();
            await Within(w2);
            Assert.False(auto.IsSet);

            var manual = new AsyncManualResetEvent();
            var m1 = manual.WaitAsync();
            var m2 = manual.WaitAsync(CancellationToken.None);
            // While the event is unset a timed wait returns false. Set releases every waiter, and
            // the event stays set until Reset.
            Assert.False(await manual.WaitAsync(Ms20, CancellationToken.None));
            manual.Set();
            await Within(Task.WhenAll(m1, m2));
            Assert.True(await manual.WaitAsync(Ms20, CancellationToken.None));
            manual.Reset();
            Assert.False(manual.IsSet || manual.WaitAsync().IsCompleted);
        }

        [Fact]
        public async Task AsyncEvents_CancelledWaitsThrowAndKeepTheSignal()
        {
            using var cts = new CancellationTokenSource();
            var manual = new AsyncManualResetEvent().WaitAsync(cts.Token);
            var countdown = new AsyncCountdownEvent(1).WaitAsync(cts.Token);
            var auto = new AsyncAutoResetEvent();
            var autoWait = auto.WaitAsync(cts.Token);
            // One cancellation ends all three waits, each of which must throw an
            // OperationCanceledException.
            cts.Cancel();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(manual));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(countdown));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(autoWait));

            // The abandoned auto-reset waiter does not swallow the next signal.
            auto.Set();
            // IsSet after the Set shows the cancelled auto-reset waiter was removed rather than
            // handed the signal.
            Assert.True(auto.IsSet);
        }

        [Fact]
        public async Task AsyncCountdownAndBarrier_ReleaseWhenAllArrive()
        {
            var countdown = new AsyncCountdownEvent(2);
            var wait = countdown.WaitAsync();
            // The count goes from 2 to 1, so the wait stays pending. SignalAndWaitAsync brings it
            // to 0, which completes both waits.
            countdown.Signal();
            Assert.False(wait.IsCompleted);
            await Within(countdown.SignalAndWaitAsync());
            await Within(wait);
            // Signalling an event whose count is already 0 throws.
            Assert.Throws<InvalidOperationException>(() => countdown.Signal());

            var barrier = new AsyncBarrier(3);
            // With three participants, the first two calls wait and the third releases all of
            // them.
            var t1 = barrier.SignalAndWait();
            var t2 = barrier.SignalAndWait();
            Assert.False(t1.IsCompleted || t2.IsCompleted);
            await Within(Task.WhenAll(t1, t2, barrier.SignalAndWait()));
            // After a phase completes, the barrier starts the next one, so a lone new call waits
            // again.
            Assert.False(barrier.SignalAndWait().IsCompleted);
        }

        [Fact]
        public async Task AsyncCommandTrigger_CoalescesTriggersDuringARun()
        {
            var runs = 0;
            var gate = new TaskCompletionSource<bool>();
            var entered = new SemaphoreSlim(0);
            // Each run counts itself and signals entered. Run 1 then blocks on gate, so later
            // triggers arrive while a run is in progress.
            var trigger = new AsyncCommandTrigger(async ct =>
            {
                var run = Interlocked.Increment(ref runs);
                entered.Release();
                if (run == 1) await gate.Task;
            });
            using var cts = new CancellationTokenSource();
            var loop = trigger.RunAsync(cts.Token);

            trigger.Trigger();
            Assert.True(await entered.WaitAsync(5000));
            // Three triggers during run 1 are expected to collapse into a single further run.
            trigger.Trigger();
            trigger.Trigger();
            trigger.Trigger();
            gate.SetResult(true);
            Assert.True(await entered.WaitAsync(5000));
            // The 50 ms pause gives any extra run time to start before the count is checked.
            // Exactly 2 means no third run followed.
            await Task.Delay(50);
            Assert.Equal(2, Volatile.Read(ref runs));

            cts.Cancel();
            // Cancelling the token ends RunAsync with an OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(loop));
        }

        [Fact]
        public async Task AsyncCommandTimer_RepeatsUntilStopped()
        {
            var ticks = 0;
            var timer = new AsyncCommandTimer();
            using var cts = new CancellationTokenSource();
            var loop = timer.RunAsync(cts.Token);

            // 30 ms interval. The loop polls until three ticks or five seconds, whichever comes
            // first.
            timer.SetTimer(TimeSpan.FromMilliseconds(30), () => Interlocked.Increment(ref ticks));
            var clock = Stopwatch.StartNew();
            while (Volatile.Read(ref ticks) < 3 && clock.ElapsedMilliseconds < 5000) await Task.Delay(10);
            timer.StopTimer();
            var stopped = Volatile.Read(ref ticks);
            Assert.True(stopped >= 3);
            await Task.Delay(120);
            // 120 ms is four intervals. After StopTimer at most one more tick is allowed, for one
            // already in progress.
            Assert.InRange(Volatile.Read(ref ticks), stopped, stopped + 1);

            cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(loop));
        }

        [Fact]
        public async Task PauseToken_WaitsWhilePaused()
        {
            var source = new PauseTokenSource();
            var token = source.Token;
            // A source that is not paused lets the wait complete at once.
            await Within(token.WaitWhilePausedAsync());

            source.IsPaused = true;
            var wait = token.WaitWhilePausedAsync();
            Assert.True(token.IsPaused);
            Assert.False(wait.IsCompleted);
            source.IsPaused = false;
            await Within(wait);

            // Cancellation ends the wait without throwing; the source stays paused.
            source.IsPaused = true;
            using var cts = new CancellationTokenSource();
            var cancelled = token.WaitWhilePausedAsync(cts.Token);
            cts.Cancel();
            // The test expects cancellation to complete this wait normally, so it is awaited
            // directly rather than through Assert.Throws.
            await Within(cancelled);
            Assert.True(source.IsPaused);
        }

        /// <summary>
        /// running counts jobs in progress, and max is the highest count seen. It is updated under
        /// a lock because Math.Max followed by the assignment is not atomic. The 15 ms sleep keeps
        /// jobs overlapping so extra concurrency would show in max, and order records the order in
        /// which jobs start.
        /// </summary>
        private static async Task<(int Max, int[] Order)> RunJobs(TaskScheduler scheduler, int count)
        {
            int running = 0, max = 0;
            var order = new ConcurrentQueue<int>();
            var factory = new TaskFactory(scheduler);
            await Within(Task.WhenAll(Enumerable.Range(0, count).Select(i => factory.StartNew(() =>
            {
                var now = Interlocked.Increment(ref running);
                lock (order) max = Math.Max(max, now);
                order.Enqueue(i);
                Thread.Sleep(15);
                Interlocked.Decrement(ref running);
            }))));
            return (max, order.ToArray());
        }

        [Fact]
        public async Task LimitedConcurrencyTaskSchedulers_RunAtMostNInQueueOrder()
        {
            var pairs = new (TaskScheduler One, TaskScheduler Two)[]
            {
                (new LimitedConcurrencyTaskScheduler(1), new LimitedConcurrencyTaskScheduler(2)),
                (new Th.LimitedConcurrencyTaskScheduler(1), new Th.LimitedConcurrencyTaskScheduler(2))
            };
            foreach (var (one, two) in pairs)
            {
                // The one-at-a-time scheduler must never overlap jobs and must start them in queue
                // order, 0 to 4.
                var serial = await RunJobs(one, 5);
                Assert.Equal(1, serial.Max);
                Assert.Equal(Enumerable.Range(0, 5), serial.Order);
                // Two at a time allows a maximum of 1 or 2. The test doesn't require two to
                // overlap, only that no more than two do.
                Assert.InRange((await RunJobs(two, 6)).Max, 1, 2);
            }
            // A concurrency of zero is rejected by both implementations.
            Assert.Throws<ArgumentOutOfRangeException>(() => new LimitedConcurrencyTaskScheduler(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Th.LimitedConcurrencyTaskScheduler(0));
        }

        /// <summary>
        /// Counts every Post and runs the callback on a pool thread with this context set as
        /// current, so code continuing there sees it as SynchronizationContext.Current.
        /// </summary>
        private sealed class PostCountingContext : SynchronizationContext
        {
            public int Posts;

            public override void Post(SendOrPostCallback callback, object state)
            {
                Interlocked.Increment(ref this.Posts);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    SetSynchronizationContext(this);
                    callback(state);
                });
            }
        }

        [Fact]
        public async Task AwaitingSynchronizationContext_ContinuesOnIt()
        {
            var context = new PostCountingContext();
            // The test expects awaiting the context to continue on it through exactly one Post.
            // The second await finds it already current, so the count stays at 1.
            await context;
            try
            {
                Assert.Same(context, SynchronizationContext.Current);
                await context; // already on it: no second post
                Assert.Equal(1, context.Posts);
            }
            finally
            {
                // Clears the context from the pool thread the test ended on, so later work on that
                // thread doesn't inherit it.
                SynchronizationContext.SetSynchronizationContext(null);
            }
        }

        [Fact]
        public void ValuelessTaskCompletionSource_CompletesOnce()
        {
            // Fully qualified to pick the Platform.Tasks type over any same-named type in the
            // other imported namespaces.
            var source = new Platform.Tasks.TaskCompletionSource();
            Assert.True(source.TrySetComplete());
            Assert.False(source.TrySetComplete());
            Assert.True(source.Task.IsCompletedSuccessfully);
            // Once completed, a second TrySetComplete returns false, while SetComplete throws.
            Assert.Throws<InvalidOperationException>(() => source.SetComplete());

            var cancelled = new Platform.Tasks.TaskCompletionSource();
            Assert.True(cancelled.TrySetCanceled());
            Assert.True(cancelled.Task.IsCanceled);
        }

        [Fact]
        public async Task Services_ResolveFromDependencyInjection()
        {
            var provider = new ServiceCollection()
                .AddSingleton<IClockService, ClockService>().AddSingleton<IRandomService, RandomService>()
                .AddSingleton<ICounterService, CounterService>().AddSingleton<ISleepService, SleepService>()
                .AddTransient<IStopwatchService, StopwatchService>().AddTransient<ITimerService, TimerService>()
                .AddSingleton(typeof(ISubjectService<>), typeof(SubjectService<>))
                .BuildServiceProvider();

            Assert.InRange(provider.GetRequiredService<IClockService>().Now, DateTimeOffset.Now.AddSeconds(-5), DateTimeOffset.Now.AddSeconds(5));
            // Next(3, 5) must fall in 3 to 4. The test treats the upper bound as exclusive.
            Assert.InRange(provider.GetRequiredService<IRandomService>().Next(3, 5), 3, 4);
            var counter = provider.GetRequiredService<ICounterService>();
            // Tuple elements are evaluated left to right, so 0 then 1 means each read of Value
            // advances the counter.
            Assert.Equal((0L, 1L), (counter.Value, counter.Value));

            var received = new List<int>();
            var subject = provider.GetRequiredService<ISubjectService<int>>();
            using (subject.Subscribe(received.Add)) subject.OnNext(7);
            Assert.Equal(new[] { 7 }, received);

            // Resolved before the sleep with no Start call, so the test expects it to be already
            // running. The 25 ms bound leaves 5 ms of slack on the 30 ms sleep.
            var stopwatch = provider.GetRequiredService<IStopwatchService>();
            var sleep = provider.GetRequiredService<ISleepService>();
            await sleep.SleepAsync(TimeSpan.FromMilliseconds(30));
            Assert.True(stopwatch.Elapsed >= TimeSpan.FromMilliseconds(25));
            // A token that is already cancelled must make the 10 s sleep throw at once.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => sleep.SleepAsync(TimeSpan.FromSeconds(10), new CancellationToken(true)));

            var timer = provider.GetRequiredService<ITimerService>();
            var ticks = new SemaphoreSlim(0);
            var completed = new TaskCompletionSource<bool>();
            timer.Interval = Ms20;
            using (timer.Subscribe(_ => ticks.Release(), () => completed.TrySetResult(true)))
            {
                timer.Start();
                for (var i = 0; i < 3; i++) Assert.True(await ticks.WaitAsync(5000));
                // Disposing the timer while still subscribed is expected to call the completion
                // callback, which the Within below waits for.
                timer.Dispose();
                await Within(completed.Task);
            }
        }

        [Fact]
        public void ServiceFactories_ReturnAllRegistrationsInOrder()
        {
            // Two distinct singletons are registered for the same interface, so registration order
            // can be checked.
            IClockService first = new ClockService(), last = new ClockService();
            var provider = new ServiceCollection()
                .AddSingleton(first).AddSingleton(last)
                .AddTransient(typeof(IServiceFactory<>), typeof(ServiceFactory<>))
                .AddTransient(typeof(IServicesCollectionFactory<>), typeof(ServicesCollectionFactory<>))
                .BuildServiceProvider();

            var factory = provider.GetRequiredService<IServiceFactory<IClockService>>();
            Assert.Equal(new[] { first, last }, factory.GetServices());
            // GetService returns the last registration and GetServices returns all of them in
            // registration order.
            Assert.Same(last, factory.GetService());
            Assert.Equal(new[] { first, last }, provider.GetRequiredService<IServicesCollectionFactory<IClockService>>().GetServices());
        }

        [Fact]
        public void ServiceLocator_RunsCallbacksOnceProviderIsSet()
        {
            // Provider is static and shared by every test, so it is saved here and restored in
            // finally.
            var previous = ServiceLocator.Provider;
            try
            {
                // Clearing flushes handlers other tests may have left pending; their errors are not ours.
                try { ServiceLocator.Provider = null; } catch (Exception) { }

                var calls = 0;
                // With Provider null the callback is held and not run.
                ServiceLocator.RegisterOnInitialized(() => calls++);
                Assert.Equal(0, calls);

                var provider = new ServiceCollection().BuildServiceProvider();
                ServiceLocator.Provider = provider;
                Assert.Equal(1, calls);
                // Setting the same provider again doesn't rerun callbacks that have already run.
                ServiceLocator.Provider = provider;
                Assert.Equal(1, calls);

                // Registering after a provider is set runs the callback at once: 1 + 10 = 11.
                ServiceLocator.RegisterOnInitialized(() => calls += 10);
                Assert.Equal(11, calls);
                Assert.Same(provider, ServiceLocator.Provider);
            }
            finally
            {
                ServiceLocator.Provider = previous;
            }
        }
    }
}
