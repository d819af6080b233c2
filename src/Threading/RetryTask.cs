/*
 * Runs an action until it completes once, with a delay between failures that doubles from
 * MinimumDelay up to MaximumDelay. Each failure runs the optional cleanup and logs the error
 * unless it repeats the last one, and a success after failures calls RecoveryLogger. An
 * OperationCanceledException from the action is rethrown after cleanup, while cancellation during
 * a delay ends the method quietly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Threading
{
    public static class RetryTask
    {
        public static async Task RetryAsync(
            Func<Task> action,
            RetryTaskSettings settings = null,
            CancellationToken cancellationToken = default)
        {
            settings = settings ?? new RetryTaskSettings();

            // Overwrites the Action of a settings object that was passed in, so a shared settings
            // object keeps whichever action was set last.
            settings.Action = action;

            await RetryAsync(settings, cancellationToken);
        }

        public static async Task RetryAsync(
            RetryTaskSettings settings,
            CancellationToken cancellationToken)
        {
            var delay = settings.MinimumDelay;

            string lasterror = null;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                //// ON CATCH

                try
                {
                    await settings.Action();

                    if (lasterror != null) { settings.RecoveryLogger?.Invoke(); }
                    break;
                }

                catch (OperationCanceledException)               // pause
                {
                    try
                    {
                        if (settings.Cleanup != null)
                        {
                            await settings.Cleanup();
                        }
                    }

                    catch
                    {
                    }

                    // Rethrown even when the given token is not cancelled, so any cancellation
                    // raised inside the action stops the retries.
                    throw;
                }

                catch (Exception e)
                {
                    try
                    {
                        if (settings.Cleanup != null)
                        {
                            await settings.Cleanup();
                        }
                    }

                    catch
                    {
                    }

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        var currerror = e.Message + e.StackTrace;

                        if (lasterror != currerror)
                        {
                            settings.ErrorLogger?.Invoke(e);

                            lasterror = currerror;
                        }
                    }
                }

                //// RETRY

                try
                {
                    await Task.Delay(delay, cancellationToken);

                    // custom exponential back-off

                    delay += delay;

                    // The delay doubles after each wait and is then capped: with the defaults it
                    // runs 200 ms, 400, 800 and so on up to 51.2 s, then stays at 1 minute.
                    if (delay > settings.MaximumDelay) { delay = settings.MaximumDelay; }
                }

                catch (OperationCanceledException)
                {
                    // Cancellation while waiting returns normally, unlike cancellation at the top
                    // of the loop, which throws.
                    break;
                }
            }
        }
    }

    public class RetryTaskSettings
    {
        public Action<Exception> ErrorLogger { get; set; }
        public Action RecoveryLogger { get; set; }

        public TimeSpan MinimumDelay { get; set; }
            = TimeSpan.FromMilliseconds(200);

        public TimeSpan MaximumDelay { get; set; }
            = TimeSpan.FromMinutes(1);

        public Func<Task> Action { get; set; }
        public Func<Task> Cleanup { get; set; }
    }
}
