/*
 * Watches the result of one SELECT query through SqlDependency and pushes a
 * QueryChangeNotification to subscribers of ChangeObservable when the server reports a change. All
 * instances share the static _Monitors list, and lock on it, to decide when the SqlDependency
 * listener for a connection string starts and stops: the first monitor on a connection string
 * starts it and the last one to leave stops it. Start registers the monitor and arms a one-shot
 * dependency. Each change event re-arms it before subscribers are told, retrying every five
 * seconds until re-arming succeeds or the monitor is stopped.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Data.SqlClient;

namespace Platform.Sql.ChangeMonitor
{
	/// <summary>
	/// Monitors change events in a database query. Use the Start() method to start monitoring a query and the ChangeObservable to receive event notifications. When the query becomes dirty the Observable receives the notification.
	/// </summary>
	public class QueryChangeMonitor : IQueryChangeMonitor
	{
		protected readonly ILogger Logger;

		/// <summary>
		/// The current one-shot dependency, or null when no watch is armed; StartNotification does
		/// nothing while it is set, so it must be cleared before re-arming.
		/// </summary>
		protected SqlDependency Dependency;
		protected string ConnectionString;
		protected string Sql;
		
		protected Subject<QueryChangeNotification> ChangeSubject;

		public QueryChangeMonitor(ILogger<QueryChangeMonitor> logger)
		{
			Logger = logger;
			ChangeSubject = new Subject<QueryChangeNotification>();
		}
		~QueryChangeMonitor()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// Only the explicit Dispose path releases the subject and stops monitoring; the finalizer
		/// path touches nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ChangeSubject.Dispose();
				Stop();
			}
		}

		public string Name
		{
			get;
			set;
		}

		public bool IsStarted
		{
			get;
			set;
		}

		public IObservable<QueryChangeNotification> ChangeObservable => ChangeSubject.AsObservable();


		/// <summary>
		/// Calls while already started are ignored, so a new query or connection string needs Stop
		/// first. Example: monitors A and B on connection string cs; A finds no monitor on cs and
		/// restarts the listener, B finds A and only joins the list.
		/// </summary>
		public void Start(string connection, string sql)
		{
			lock (_Monitors)
			{
				if (IsStarted)	// Already started
					return;
				
				ConnectionString = connection;
				Sql = sql;

				if (_Monitors.Contains(this))
					_Monitors.Remove(this);
				
				// The listener is restarted only when no registered monitor already uses this
				// connection string, because stopping it would cut off every monitor that shares
				// it.
				if (!_Monitors.Any(m => m.ConnectionString == ConnectionString)
				    && !_Monitors.Any(m => m.ConnectionString == ConnectionString))
				{
					SqlDependency.Stop(ConnectionString);
					SqlDependency.Start(ConnectionString);
				}

				_Monitors.Add(this);
				IsStarted = true;

				StartNotification();
			}
		}

		/// <summary>
		/// IsStarted is cleared first so any retry loop in OnDependencyChanged exits. Continuing
		/// the example, stopping A keeps the listener for B; stopping B finds no monitor left on cs
		/// and stops it.
		/// </summary>
		public void Stop()
		{
			lock (_Monitors)
			{
                if (!IsStarted) // Not started 
				    return;

				IsStarted = false;

				if (!_Monitors.Contains(this))
					return;

				StopNotification();
				_Monitors.Remove(this);

				if (!_Monitors.Any(m => m.ConnectionString == ConnectionString))
				{
					SqlDependency.Stop(ConnectionString);
				}
			}
		}


		/// <summary>
		/// Start notification for this query
		/// </summary>
		private void StartNotification()
		{
            if (Dependency != null) // Already created
                return;

			// The connection and command only register the query with the server and are disposed
			// here, while Dependency stays subscribed for the server's notification.
			using (SqlConnection connection = new SqlConnection(ConnectionString))
			{
				if (connection.State != ConnectionState.Open)
					connection.Open();

                using (SqlCommand command = new SqlCommand(Sql, connection))
                {
                    Dependency = new SqlDependency(command);    // Creates a new dependency
                    Dependency.OnChange += OnDependencyChanged;

                    command.ExecuteNonQuery();  // This is needed, otherwise the notification does not work
                }
			}
        }

		/// <summary>
		/// Stop notification for this query
		/// </summary>
		private void StopNotification()
		{
			if (Dependency == null)
				return;

			Dependency.OnChange -= OnDependencyChanged;
			Dependency = null;
		}

		private async void OnDependencyChanged(object sender, SqlNotificationEventArgs e)
		{
			Logger?.LogDebug(new EventId(1, nameof(OnDependencyChanged)), "Sql Dependency: {0}, {1}, {2}: {3}", e.Info, e.Source, e.Type, Sql);

			// Invalid means the query could not be watched, so nothing is re-armed or raised;
			// other types besides Change and Subscribe are only logged.
			if (e.Info == SqlNotificationInfo.Invalid)
			{
				Logger?.LogError(new EventId(2, nameof(OnDependencyChanged)), "Sql Dependency failed: {0}, {1}, {2}: {3}", e.Info, e.Source, e.Type, Sql);
				return;
			}

			if (e.Type != SqlNotificationType.Change && e.Type != SqlNotificationType.Subscribe)
			{
				Logger?.LogInformation(new EventId(3, nameof(OnDependencyChanged)), "Sql Dependency no change: {0}, {1}, {2}: {3}", e.Info, e.Source, e.Type, Sql);
				return;
			}
			
			// A subscribe event reports a rejected subscription, which re-arming would only repeat.
			if (e.Type != SqlNotificationType.Subscribe)
			{
				Logger?.LogDebug(new EventId(4, nameof(OnDependencyChanged)), "Restart dependency for {0}", Name);
				// After each failed re-arm, the listener is restarted and this monitor
				// re-registered before trying again; the loop ends on success or once Stop clears
				// IsStarted.
				while (!RestartNotification() && IsStarted)
				{
				    await WaitForAllNotificationsOnSameConnectionToClose();
				    await WaitUntilReconnectionSucceeded();
				}
            }

			Logger?.LogDebug(new EventId(5, nameof(OnDependencyChanged)), "Raise notification for {0}", Name);
			// After a change, subscribers are notified only once the watch is re-armed, so a change
			// made while they handle the notification still raises a new event.
			RaiseNotification(e);
		}

		/// <summary>
		/// Returns true also when the monitor was stopped meanwhile, ending the caller's loop;
		/// false only when re-arming threw.
		/// </summary>
		private bool RestartNotification()
		{
			try
			{
                lock (_Monitors)
                {
					if (IsStarted)
					{
						StopNotification();
						StartNotification();
					}
                    return true;
                }
			}
			catch (Exception ex)
			{
				Logger?.LogWarning(new EventId(1, nameof(RestartNotification)), ex, "Restart notification failed for {0}. Retry in 5 seconds", Name);
				return false;
			}
		}

		/// <summary>
		/// Every five seconds, under the lock, stops the listener and removes this monitor from the
		/// list, returning once no other monitor on the connection string remains or monitoring has
		/// stopped.
		/// </summary>
		private async Task WaitForAllNotificationsOnSameConnectionToClose()
		{
			while (IsStarted)
			{
				await Task.Delay(5000);
				try
				{
					lock (_Monitors)
					{
						if (!IsStarted)
							break;

						SqlDependency.Stop(ConnectionString);
						// Stop any dependencies that have this same ConnectionString but are not connected
						if (_Monitors.Contains(this))
							_Monitors.Remove(this);
						if (!_Monitors.Any(m => m.ConnectionString == ConnectionString))
							break;
					}
				}
				catch (Exception ex)
				{
					Logger?.LogWarning(new EventId(1, nameof(WaitForAllNotificationsOnSameConnectionToClose)), ex, "Close Dependency failed for {0}. Retry in 5 seconds", Name);
				}
			}
		}

		/// <summary>
		/// Adds this monitor back, starting the listener first if no other monitor on the
		/// connection string is registered; errors wait five seconds and retry.
		/// </summary>
		private async Task WaitUntilReconnectionSucceeded()
		{
			while (IsStarted)
			{
				try
				{
					lock (_Monitors)
					{
						if (IsStarted)
						{
							if (!_Monitors.Any(m => m.ConnectionString == ConnectionString))
							{
								SqlDependency.Stop(ConnectionString);
								SqlDependency.Start(ConnectionString);
							}
							_Monitors.Add(this);
						}
						break;
					}
				}
				catch (Exception ex)
				{
					Logger?.LogWarning(new EventId(1, nameof(WaitUntilReconnectionSucceeded)), ex, "Reconnect Dependency failed for {0}. Retry in 5 seconds", Name);
					await Task.Delay(5000);
				}
			}
		}

		/// <summary>
		/// Exceptions thrown by subscribers are caught and logged so they do not escape the
		/// dependency callback.
		/// </summary>
		private void RaiseNotification(SqlNotificationEventArgs e)
		{
			try
			{
				ChangeSubject.OnNext(new QueryChangeNotification
				{
					Sender = this,
					Info = e.Info,
					Source = e.Source,
					Type = e.Type,
				});
			}
			catch (Exception ex)
			{
				Logger?.LogError(new EventId(1, nameof(RaiseNotification)), ex, "Sql Dependency notification error for {0}", Name);
			}
		}

		/// <summary>
		/// Shared by all instances and used as the lock for every listener and registration change.
		/// </summary>
		private static List<QueryChangeMonitor> _Monitors = new List<QueryChangeMonitor>();
	}
}
