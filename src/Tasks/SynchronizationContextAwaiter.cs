using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Platform.Tasks
{
	///<summary>
	/// Allows awaiting on a synchronization context for UI or main threads
	/// https://devblogs.microsoft.com/premier-developer/dissecting-the-async-methods-in-c/
	///</summary>
	public struct SynchronizationContextAwaiter : INotifyCompletion
	{
		private readonly SynchronizationContext? _Context;
		/// <summary>
		/// One static delegate serves every awaiter, so posting a continuation allocates no new
		/// delegate.
		/// </summary>
		private static readonly SendOrPostCallback _PostCallback = state => ( (Action)state ).Invoke();

		///<summary>
		/// Constructs a new synchronization context awaiter
		///</summary>
		public SynchronizationContextAwaiter( SynchronizationContext context )
		{
			_Context = context;
		}

		///<inheritdoc />
		public bool IsCompleted => _Context == SynchronizationContext.Current;

		///<inheritdoc />
		public void OnCompleted( Action continuation )
		{
			// The continuation is posted to the captured context rather than run inline, so it
			// resumes on that context's thread.
			_Context!.Post( _PostCallback, continuation );
		}

		///<inheritdoc />
		public void GetResult() { }
	}
}
