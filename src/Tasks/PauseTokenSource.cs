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
                    // Pausing when already paused keeps the existing source, so current waiters
                    // stay on it.
                    Interlocked.CompareExchange(ref this._Paused, new TaskCompletionSource<bool>(), null);
                }
                else
                {
                    TaskCompletionSource<bool> results;

                    do
                    {
                        results = this._Paused;

                        if (results == null)
                        {
                            return;
                        }
                    } while (Interlocked.CompareExchange(ref this._Paused, null, results) != results);

                    // Completing the detached source releases every waiter captured while paused.
                    results.SetResult(true);
                }
            }
        }

        public PauseToken Token => new PauseToken(this);

        internal async Task WaitWhilePausedAsync(CancellationToken cancellationToken)
        {
            var local = this._Paused;

            // Returns immediately when not paused or already cancelled.
            if ((!cancellationToken.IsCancellationRequested) && (local != null))
            {
                var cancellableSource = new TaskCompletionSource<bool>();

                using (cancellationToken.Register(() => cancellableSource.TrySetResult(true)))
                {
                    // Cancellation only ends the wait. It never throws.
                    await Task.WhenAny(local.Task, cancellableSource.Task);
                }
            }
        }
    }
}
