/*
 * Pauses and resumes workers. A non-null completion source means paused, and clearing it completes
 * that source so all waiters on it resume together.
 */
#region using directives

using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Tasks
{
    public class PauseTokenSource
    {
        private volatile TaskCompletionSource<bool> _Paused;

        public bool IsPaused
        {
            get => this._Paused != null;

            set
            {
                if (value)
                {
                    // Only installs a source when none exists, so pausing twice keeps waiters on
                    // the same task.
                    Interlocked.CompareExchange(ref this._Paused, new TaskCompletionSource<bool>(), null);
                }
                else
                {
                    TaskCompletionSource<bool> paused;

                    do
                    {
                        paused = this._Paused;

                        if (paused == null)
                        {
                            return;
                        }
                    } while (Interlocked.CompareExchange(ref this._Paused, null, paused) != paused);

                    paused.SetResult(true);
                }
            }
        }

        public PauseToken Token => new PauseToken(this);

        internal async Task WaitWhilePausedAsync(CancellationToken cancellationToken)
        {
            var paused = this._Paused;

            if ((!cancellationToken.IsCancellationRequested) && (paused != null))
            {
                var cancellableSource = new TaskCompletionSource<bool>();

                // Cancellation only ends the wait early: it completes a local source instead of
                // throwing, so the returned task finishes normally either way.
                using (cancellationToken.Register(() => cancellableSource.TrySetResult(true)))
                {
                    await Task.WhenAny(paused.Task, cancellableSource.Task);
                }
            }
        }
    }
}
