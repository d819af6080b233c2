/*
 * Lets a caller stop awaiting a task early on cancellation or timeout. A token registration
 * completes a helper completion source, and Task.WhenAny shows whether the wrapped task or that
 * helper finished first. The wrapped task itself keeps running, and only the wait is abandoned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Extensions
{
	public static class TaskExtensions
	{
		public static async Task<T> WithCancellation<T>( this Task<T> task, CancellationToken cancellationToken )
		{
			var tcs = new Platform.Tasks.TaskCompletionSource();
			using ( cancellationToken.Register( s => ((Platform.Tasks.TaskCompletionSource) s).TrySetComplete(), tcs ) )
				if ( task != await Task.WhenAny( task, tcs.Task ) )
					throw new OperationCanceledException( cancellationToken );
			// Reached only when the task finished first, so Result does not block. A faulted task
			// rethrows its error wrapped in an AggregateException.
			return task.Result;
		}

		public static async Task WithCancellation( this Task task, CancellationToken cancellationToken )
		{
			var tcs = new Platform.Tasks.TaskCompletionSource();
			using ( cancellationToken.Register( s => ((Platform.Tasks.TaskCompletionSource) s).TrySetComplete(), tcs ) )
				if ( task != await Task.WhenAny( task, tcs.Task ) )
					throw new OperationCanceledException( cancellationToken );
		}

		public static async Task<T> WithTimeout<T>( this Task<T> task, TimeSpan timeout )
		{
			var tcs = new Platform.Tasks.TaskCompletionSource();
			using ( var tokenSource = new CancellationTokenSource( timeout ) )
			{
				using ( tokenSource.Token.Register( s => ((Platform.Tasks.TaskCompletionSource) s).TrySetComplete(), tcs ) )
				{
					// The token source cancels itself after the timeout, which completes the
					// helper and makes it win the race.
					if ( task != await Task.WhenAny( task, tcs.Task ) )
						throw new TimeoutException();
					return task.Result;
				}
			}
		}

		/// <summary>
		/// Returns false on timeout instead of throwing, unlike the generic overload.
		/// </summary>
		public static async Task<bool> WithTimeout( this Task task, TimeSpan timeout )
		{
			var tcs = new Platform.Tasks.TaskCompletionSource();
			using ( var tokenSource = new CancellationTokenSource( timeout ) )
			{
				using ( tokenSource.Token.Register( s => ((Platform.Tasks.TaskCompletionSource) s).TrySetComplete(), tcs ) )
					return ( task == await Task.WhenAny( task, tcs.Task ) );
			}
		}
	}
}
