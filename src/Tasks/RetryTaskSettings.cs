using System;
using System.Threading.Tasks;

namespace Platform.Tasks
{
	///<summary>
	/// Configures the behavior of <see cref="RetryTask"/>
	///</summary>
	public class RetryTaskSettings
	{
		///<summary>
		/// How long to wait after the first failure before restarting the service (default is 200 milliseconds)
		///</summary>
		public TimeSpan MinimumDelay { get; set; } = TimeSpan.FromMilliseconds( 200 );

		///<summary>
		/// The maximum time to wait before restarting the service (default is 1 minute)
		///</summary>
		public TimeSpan MaximumDelay { get; set; } = TimeSpan.FromMinutes( 1 );

		///<summary>
		/// Log handler that is called with any exception that occurs
		///</summary>
		public Action<Exception> ErrorLogger { get; set; } = null!;

		///<summary>
		/// Log handler that is called when the action succeeds after a failure
		///</summary>
		public Action? RecoveryLogger { get; set; }

		///<summary>
		/// The action to perform
		///</summary>
		public Func<Task>? Action { get; set; }

		///<summary>
		/// An asynchronous cleanup operation that is performed when the action fails and before waiting to restart it
		///</summary>
		public Func<Task>? Cleanup { get; set; }
	}
}
