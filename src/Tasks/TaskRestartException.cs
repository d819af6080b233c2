using System;

namespace Platform.Tasks
{
	///<summary>
	/// Thrown when a low level service requires tasks done on it to be restarted
	///</summary>
	public class TaskRestartException : Exception
	{
		///<summary>
		/// Constructs an instance
		///</summary>
		public TaskRestartException()
		{
		}

		///<summary>
		/// Constructs an instance
		///</summary>
		public TaskRestartException( string reason ) : base( reason )
		{
		}
	}
}
