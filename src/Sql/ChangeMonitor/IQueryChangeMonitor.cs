using System;

namespace Platform.Sql.ChangeMonitor
{
	/// <summary>
	/// Implementations raise a notification each time the monitored query result changes and then
	/// watch the query again, so subscribers keep getting events until Stop or Dispose is called.
	/// </summary>
	public interface IQueryChangeMonitor : IDisposable
	{
		/// <summary>
		/// The name of the IQueryChangeMonitor object
		/// </summary>
		string Name { get; set; }

		/// <summary>
		/// An observable object to subscribe to, to receive notifications when the database is changed with this SQL
		/// </summary>
		IObservable<QueryChangeNotification> ChangeObservable { get; }

		/// <summary>
		/// Start monitoring the SQL execution for a change on the database
		/// </summary>
		/// <param name="connection">The connection string to it is connected to the database</param>
		/// <param name="sql">The SELECT sql. Must be a SELECT.
		/// Example:  SELECT [Title], [Status], [Timestamp], [Content], [IsUnread] FROM [Flows] WHERE ([IsComplete] = @isComplete)
		/// </param>
		void Start(string connection, string sql);

		/// <summary>
		/// Stop monitoring the change on the database
		/// </summary>
		void Stop();
	}
}
