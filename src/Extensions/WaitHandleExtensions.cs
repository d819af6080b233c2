/*
 * Turns a blocking WaitHandle wait into an awaitable task. A thread-pool wait registration and a
 * cancellation registration race to complete one TaskCompletionSource, and whichever fires first
 * decides the outcome. The TimeSpan and no-timeout overloads forward to the millisecond version.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Extensions
{
	/// <summary>
	/// 
	/// </summary>
	public static class WaitHandleExtensions
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="millisecondsTimeout"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public static async Task<bool> WaitOneAsync(this WaitHandle handle, int millisecondsTimeout, CancellationToken cancellationToken)
		{
			RegisteredWaitHandle registeredHandle = null;
			CancellationTokenRegistration tokenRegistration = default(CancellationTokenRegistration);
			try
			{
				var tcs = new TaskCompletionSource<bool>();
				// Runs once only, as the last argument is true. The callback yields true when the
				// handle is signaled and false when the timeout elapses.
				registeredHandle = ThreadPool.RegisterWaitForSingleObject(
					handle,
					(state, timedOut) => ((TaskCompletionSource<bool>)state).TrySetResult(!timedOut),
					tcs,
					millisecondsTimeout,
					true);
				// Cancellation makes the await throw TaskCanceledException instead of returning a
				// value.
				tokenRegistration = cancellationToken.Register(
					state => ((TaskCompletionSource<bool>)state).TrySetCanceled(),
					tcs);
				return await tcs.Task;
			}
			finally
			{
				// Both registrations are released whether the wait succeeded, timed out or was
				// cancelled.
				if (registeredHandle != null)
					registeredHandle.Unregister(null);
				tokenRegistration.Dispose();
			}
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="timeout"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public static Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
		{
			return handle.WaitOneAsync((int)timeout.TotalMilliseconds, cancellationToken);
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public static Task<bool> WaitOneAsync(this WaitHandle handle, CancellationToken cancellationToken)
		{
			return handle.WaitOneAsync(Timeout.Infinite, cancellationToken);
		}
	}
}
