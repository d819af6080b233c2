using Platform.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
    /// <summary>
    /// Ensures that only one process holds the named system mutex. StartAsync completes once the
    /// lock is held and fails with SingleInstanceException if it is not obtained within the
    /// timeout.
    /// </summary>
    public class ModuleSingleInstance
    {
        string Name;
        TimeSpan Timeout;
        Thread Thread;
        AutoResetEvent ProcessExit;
        TaskCompletionSource<System.Reactive.Unit> TcsStarted;

        /// <summary>
        /// Starts monitoring for other instances of this process
        /// </summary>
        /// <param name="name">Mutex name text</param>
        /// <param name="timeout">Amount of time to wait for abandonned instances</param>
        /// <returns></returns>
        public async Task StartAsync(string name, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Name = name;
            Timeout = timeout;
            ProcessExit = new AutoResetEvent(false);

            // Cancellation sets the exit event, which makes the monitor thread cancel the start
            // task instead of waiting for the mutex.
            using (cancellationToken.Register(() => { ProcessExit.Set(); }))
            {
                TcsStarted = new TaskCompletionSource<System.Reactive.Unit>();
                // A dedicated thread is needed because a mutex is owned by the thread that
                // acquired it and must be released on that same thread.
                Thread = new Thread(new ThreadStart(Run));
                Thread.Name = "Single Instance Monitor";
                Thread.Start();

                await TcsStarted.Task;
            }
        }

        /// <summary>
        /// Stops monitoring for other instances of this process
        /// </summary>
        /// <returns></returns>
        public async Task StopAsync()
        {
            // Does nothing if StartAsync was never called.
            if (Name == null) return;

            //  Signals process has terminated
            try
            {
                ProcessExit.Set();
            }
            catch (Exception)
            {
            }

            //  Wait until monitor thread has terminated
            try
            {
                // Waits up to 5 seconds for the monitor thread, without blocking the caller.
                await Task.Run(() => Thread.Join(5000));
            }
            catch (Exception)
            {
            }

            //  Force termination of monitor thread
            try
            {
                Thread.Abort();
            }
            catch (Exception)
            {
            }

            //  Disposal
            try
            {
                ProcessExit.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Monitor "while not exiting"
        /// </summary>
        public void Run()
        {
            //  Get single instance abstract lock
            var mutex = new Mutex(false, Name, out bool created);
            try
            {
                // Index 0 is the exit event and index 1 is the mutex, which the switch below
                // relies on. A named mutex cannot join WaitAny off Windows, so the mutex alone is
                // waited on in short steps, checking the exit event and the timeout in between.
                var which = WaitHandle.WaitTimeout;
                for (var watch = System.Diagnostics.Stopwatch.StartNew(); which == WaitHandle.WaitTimeout
                    && (Timeout == System.Threading.Timeout.InfiniteTimeSpan || watch.Elapsed < Timeout);)
                {
                    which = ProcessExit.WaitOne(0) ? 0 : mutex.WaitOne(100) ? 1 : WaitHandle.WaitTimeout;
                }
                switch (which)
                {
                    //  Process exit signalled
                    case 0:
                        {
                            TcsStarted.TrySetCanceled();
                            return;
                        }

                        //  Timed out waiting for another instance
                        case WaitHandle.WaitTimeout:
                        {
                            TcsStarted.TrySetException(new SingleInstanceException());
                            return;
                        }

                        //  Lock acquired
                        default:
                        {
                            TcsStarted.TrySetResult(System.Reactive.Unit.Default);

                            //  Wait for process exit
                            ProcessExit.WaitOne();
                            mutex.ReleaseMutex();
                            break;
                        }
                }
            }
            //  Lock acquired, the previous owner did not release the mutex
            catch (AbandonedMutexException)
            {
                TcsStarted.TrySetResult(System.Reactive.Unit.Default);

                //  Wait for process exit
                ProcessExit.WaitOne();
                mutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                TcsStarted.TrySetException(ex);
            }
            finally
            {
                //  Release lock
                mutex?.Dispose();
            }
        }
    }
}
