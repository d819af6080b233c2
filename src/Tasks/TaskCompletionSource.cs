using System;
using System.Threading.Tasks;

namespace Platform.Tasks
{
	///<summary>
	/// Represents a task that is externally managed without a return value
	///</summary>
	public class TaskCompletionSource
	{
		/// <summary>
		/// Wraps the generic source with an unused object result so callers get a plain Task
		/// without a value.
		/// </summary>
		private TaskCompletionSource<object?> tcs;

		///<summary>
		/// Constructs a new instance of a task completion source
		///</summary>
		public TaskCompletionSource()
		{
			// Without RunContinuationsAsynchronously, continuations may run synchronously on the
			// thread that completes the task.
			tcs = new TaskCompletionSource<object?>();
		}

		///<summary>
		/// Constructs a new instance of a task completion source
		///</summary>
		public TaskCompletionSource( TaskCreationOptions creationOptions )
		{
			tcs = new TaskCompletionSource<object?>( creationOptions );
		}

		///<summary>
		/// Constructs a new instance of a task completion source
		///</summary>
		public TaskCompletionSource( object state )
		{
			tcs = new TaskCompletionSource<object?>( state );
		}

		///<summary>
		/// Constructs a new instance of a task completion source
		///</summary>
		public TaskCompletionSource( object state, TaskCreationOptions creationOptions )
		{
			tcs = new TaskCompletionSource<object?>( state, creationOptions );
		}

		/// <summary>
		/// Gets the task created by this instance
		/// </summary>
		public Task Task => tcs.Task;

		/// <summary>
		/// Moves the task to a cancelled state
		/// </summary>
		public void SetCanceled()
		{
			tcs.SetCanceled();
		}

		/// <summary>
		/// Moves the task to a faulted state
		/// </summary>
		public void SetException( Exception exception )
		{
			tcs.SetException( exception );
		}

		/// <summary>
		/// Moves the task to a faulted state
		/// </summary>
		public void SetException( System.Collections.Generic.IEnumerable<Exception> exceptions )
		{
			tcs.SetException( exceptions );
		}

		/// <summary>
		/// Completes the task
		/// </summary>
		public void SetComplete()
		{
			// Set methods throw if the task is already completed, cancelled or faulted; the Try
			// variants return false instead.
			tcs.SetResult( null );
		}

		/// <summary>
		/// Attempts to move the task to the canceled state
		/// </summary>
		public bool TrySetCanceled()
		{
			return tcs.TrySetCanceled();
		}

		/// <summary>
		/// Attempts to move the task to the faulted state
		/// </summary>
		public bool TrySetException( Exception exception )
		{
			return tcs.TrySetException( exception );
		}

		/// <summary>
		/// Attempts to move the task to the faulted state
		/// </summary>
		public bool TrySetException( System.Collections.Generic.IEnumerable<Exception> exceptions )
		{
			return tcs.TrySetException( exceptions );
		}

		/// <summary>
		/// Attempts to complete the task
		/// </summary>
		public bool TrySetComplete()
		{
			// Returns false when another caller already moved the task to a final state.
			return tcs.TrySetResult( null );
		}
	}
}
