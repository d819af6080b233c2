#region using directives

using System;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Tasks
{
    /// <summary>
    /// A utility class to handle the timing and recovery of a continously executing task.
    /// </summary>
    public static class RepeatingTask
    {
        /// <summary>
        /// Cleanup failures are swallowed so they cannot end the loop or hide the original error.
        /// </summary>
        private static async Task CleanupAsync(RepeatingTaskSettings settings)
        {
            try
            {
                if (settings.CleanupTask != null)
                {
                    await settings.CleanupTask();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Performs a loop of running the worker task and handling exceptions and reporting using delegates.
        /// </summary>
        /// <param name="settings">Pass options and delegates to configure the task.</param>
        /// <param name="cancellationToken">The token to cancel the execution.</param>
        public static async Task LoopAsync(RepeatingTaskSettings settings = null, CancellationToken cancellationToken = default)
        {
            settings = settings ?? new RepeatingTaskSettings();

            String lasterror = null;

            settings.StartedLogger?.Invoke();

            while (true)
            {
                try
                {
                    // Checked before each pass, so cancellation ends the loop at the next
                    // iteration.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (settings.PrepareTask != null)
                    {
                        await settings.PrepareTask();
                    }

                    if (settings.WorkerTask != null)
                    {
                        await settings.WorkerTask();
                    }

                    // Recovery is logged once, after the first success following an error.
                    if (lasterror != null)
                    {
                        settings.RecoveryLogger?.Invoke();

                        lasterror = null;
                    }
                }
                // A cancellation of the worker's own, such as a timeout, is an error like any other.
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    await CleanupAsync(settings);

                    break;
                }
                catch (TaskRestartException ex)
                {
                    // A restart skips the retry delay and runs the next pass at once.
                    settings.RestartLogger?.Invoke(ex);

                    await CleanupAsync(settings);
                }
                catch (Exception ex)
                {
                    await CleanupAsync(settings);
                    
                    // Repeated identical errors, matched by message and stack trace, are logged
                    // only once. Errors during cancellation are not logged.
                    if ((!cancellationToken.IsCancellationRequested) && (lasterror != ex.Message + ex.StackTrace))
                    {
                        settings.ErrorLogger?.Invoke(ex);

                        lasterror = ex.Message + ex.StackTrace;
                    }

                    try
                    {
                        // A cancelled delay stops the loop. Cleanup has already run.
                        await Task.Delay(settings.RetryDelay, cancellationToken);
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
}
