/*
 * Keeps one shared connection per connection string and queue name, so notifications on the same
 * database queue share one listener. StartListeningAsync resolves a new connection on first use of
 * a key and adds the notification to it. StopListeningAsync finds that connection and removes the
 * notification. Entries are never taken out of the dictionary, so a connection whose last
 * notification stopped is reused by the next start with the same key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Platform.Sql.ChangeMonitor.Abstract;

namespace Platform.Sql.ChangeMonitor;

public class QueryChangeConnectionFactory : IQueryChangeConnectionFactory
{
	#region Dependency

	private IServiceProvider ServiceProvider;
	private readonly Dictionary<string, IQueryChangeConnection> Connections = [ ];

	public QueryChangeConnectionFactory(IServiceProvider provider)
	{
		// Save dependency injections
		this.ServiceProvider = provider;
	}

	#endregion

	private string GetKeyFromNotification(IQueryChangeNotification notification)
	{
		return notification.ConnectionString + notification.NotificationQueue;
	}

	public async Task StartListeningAsync(IQueryChangeNotification notification, CancellationToken cancellationToken)
	{
		IQueryChangeConnection connection;

		// Generate key from notification
		string key = GetKeyFromNotification(notification);

		// Get existing connection or create new connection
		lock (Connections)
		{
			// The lock covers only lookup and insert. AddNotificationAsync runs outside it, so
			// concurrent starts with one key share the same instance.
			if (!Connections.TryGetValue(key, out connection))
			{
				Connections[key] = connection = ServiceProvider.GetService<IQueryChangeConnection>();
			}
		}

		// Add notification (initialization will occur within lock)
		await connection.AddNotificationAsync(notification, cancellationToken);
	}

	public async Task StopListeningAsync(IQueryChangeNotification notification, CancellationToken cancellationToken)
	{
		IQueryChangeConnection connection;

		// Generate key from notification
		string key = GetKeyFromNotification(notification);

		// Get existing connection
		lock (Connections)
		{
			// This throws when no start ever ran for the key; the connection itself rejects
			// notifications it does not hold.
			if (!Connections.TryGetValue( key, out connection )) throw new Exception("Notification connection not found");
		}

		// Shutdown notification (cleanup will occur within lock)
		await connection.RemoveNotificationAsync(notification, cancellationToken);
	}
}
