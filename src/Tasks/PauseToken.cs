/*
 * A read-only view handed to workers: it reports whether its PauseTokenSource is paused and waits
 * for resumption, but cannot pause or resume.
 */
#region using directives

using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Platform.Tasks
{
    public struct PauseToken
    {
        private readonly PauseTokenSource _Source;

        internal PauseToken(PauseTokenSource source)
        {
            this._Source = source;
        }

        public bool IsPaused => this._Source.IsPaused;

        public Task WaitWhilePausedAsync(CancellationToken cancellationToken = default(CancellationToken)) => this._Source.WaitWhilePausedAsync(cancellationToken);
    }
}
