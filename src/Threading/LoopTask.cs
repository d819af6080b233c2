/*
 * Runs a prepare-then-work cycle over and over until the token is cancelled, with hooks supplied
 * through LoopTaskSettings. A failed cycle runs cleanup, logs the error unless it repeats the last
 * one, and waits RetryDelay before the next cycle. A TaskRestartException restarts at once.
 * Cancelling the token ends the loop after cleanup, and StoppedLogger reports the stop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Threading
{
    public static class LoopTask
    {
        /// <summary>
        /// Swallows any exception from the cleanup hook, so it cannot replace the error being
        /// handled or end the loop.
        /// </summary>
        private static async Task CleanupAsync(
            LoopTaskSettings settings)
        {
            try
            {
                if (settings.CleanupTask != null)
                {
                    await settings.CleanupTask();
                }
            }

            catch
            {
            }
        }

        public static async Task LoopAsync(
            LoopTaskSettings settings = null,
            CancellationToken cancellationToken = default)
        {
            settings = settings ?? new LoopTaskSettings();

            // Holds the message plus stack trace of the last logged error; it suppresses repeats
            // and marks that a recovery is due.
            string lasterror = null;

            settings.StartedLogger?.Invoke();

            while (true)
            {
                try
                {
                    // if prepare fails due to cancellation
                    // then we let the cancellation handler do
                    // the cleanup then leave

                    cancellationToken.ThrowIfCancellationRequested();

                    if (settings.PrepareTask != null)
                    {
                        await settings.PrepareTask();
                    }

                    // repeat until cancel

                    if (settings.WorkerTask != null)            // background task
                    {
                        await settings.WorkerTask();
                    }

                    // Reported after the first cycle that completes following an error.
                    if (lasterror != null) { settings.RecoveryLogger?.Invoke(); lasterror = null; }
                }

                // A cancellation of the worker's own, such as a timeout, is an error like any other.
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Reached only once the caller's token is cancelled. An
                    // OperationCanceledException while the token is still live falls to the
                    // general handler below and is retried.
                    await CleanupAsync(settings);

                    break;
                }

                catch (TaskRestartException ex)
                {
                    // A restart skips both the retry delay and the duplicate check, and keeps
                    // lasterror unchanged.
                    settings.RestartLogger?.Invoke(ex);

                    await CleanupAsync(settings);
                }

                // inner task exception

                catch (Exception ex)
                {
                    await CleanupAsync(settings);

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // check for duplicate errors

                        var currerror = ex.Message + ex.StackTrace;

                        // An error with the same message and stack as the previous one is not
                        // logged again, so a worker that fails the same way every cycle is logged
                        // once until it succeeds.
                        if (lasterror != currerror)
                        {
                            settings.ErrorLogger?.Invoke(ex);

                            lasterror = currerror;
                        }
                    }

                    try
                    {
                        // Cancellation during this wait ends the loop without a second cleanup,
                        // since cleanup already ran above.
                        await Task.Delay(
                            settings.RetryDelay,
                            cancellationToken);
                    }

                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }

            settings.StoppedLogger?.Invoke();
        }
    }

    public class LoopTaskSettings
    {
        public Action StartedLogger { get; set; }
        public Action StoppedLogger { get; set; }
        public Action<Exception> RestartLogger { get; set; }
        public Action<Exception> ErrorLogger { get; set; }
        public Action RecoveryLogger { get; set; }

        public TimeSpan RetryDelay { get; set; }
            = TimeSpan.FromSeconds(10);

        public Func<Task> PrepareTask { get; set; }
        public Func<Task> WorkerTask { get; set; }
        public Func<Task> CleanupTask { get; set; }
    }
}
