using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
	///<summary>
	/// Provides methods that retry a task until it succeeds
	///</summary>
	public static class RetryTask
	{
		///<summary>
		/// Retries a task until it succeeds
		///</summary>
		public static Task RetryAsync( Func<Task> action, RetryTaskSettings? settings = null, CancellationToken cancellationToken = default )
		{
			// The shared settings object is mutated, so a caller-supplied instance keeps this
			// action afterwards.
			settings = settings ?? new RetryTaskSettings();
			settings.Action = action;
			return RetryAsync( settings, cancellationToken );
		}

		///<summary>
		/// Retries a task until it succeeds
		///</summary>
		public static async Task RetryAsync( RetryTaskSettings settings, CancellationToken cancellationToken )
		{
			// Delay doubles after each failure and is capped at MaximumDelay, e.g. 200ms, 400ms,
			// 800ms up to one minute.
			var delay = settings.MinimumDelay;
			string? lastError = null;
			while ( true )
			{
				cancellationToken.ThrowIfCancellationRequested();
				try
				{
					await settings.Action!().ConfigureAwait( false );
					if ( lastError != null )
					{
						// Recovery is reported only when at least one failure was seen before this
						// success.
						settings.RecoveryLogger?.Invoke();
					}
					return;
				}
				catch ( OperationCanceledException )
				{
					try
					{
						if ( settings.Cleanup != null )
						{
							await settings.Cleanup().ConfigureAwait( false );
						}
					}
					catch ( Exception )
					{
						// Ignore exceptions in cleanup
					}
					// Cleanup runs before rethrowing so cancellation still releases what the
					// failed attempt held.
					throw;
				}
				catch ( Exception e )
				{
					try
					{
						if ( settings.Cleanup != null )
						{
							await settings.Cleanup().ConfigureAwait( false );
						}
					}
					catch ( Exception )
					{
						// Ignore exceptions in cleanup
					}
					// The same message and stack trace is logged only once in a row, so a steadily
					// failing action does not flood the log.
					if ( !cancellationToken.IsCancellationRequested && lastError != e.Message + e.StackTrace )
					{
						settings.ErrorLogger?.Invoke( e );
						lastError = e.Message + e.StackTrace;
					}
				}
				try
				{
					await Task.Delay( delay, cancellationToken ).ConfigureAwait( false );
				}
				catch ( OperationCanceledException )
				{
					// Stop retrying when cancelled while waiting
					return;
				}
				delay += delay;
				if ( delay > settings.MaximumDelay )
				{
					delay = settings.MaximumDelay;
				}
			}
		}
	}
}
