using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.EntityFramework.Implementation;
using Platform.Extensions;
using Platform.Sql.ChangeMonitor.Abstract;
using SD = System.Data;
using SqlClient = System.Data.SqlClient;


namespace Platform.Sql.ChangeMonitor;

/// <summary>
/// Owns one listening loop per connection string and queue pair. The loop starts with the first
/// added notification and is cancelled when the last one is removed.
/// </summary>
public class QueryChangeConnection : IQueryChangeConnection
{
	private readonly ILogger<QueryChangeConnection> Logger;
	private readonly IOptionsMonitor<QueryChangeSettings> Options;

	/// <summary>
	/// Both this field and CancellationSource are only assigned under the Notifications lock.
	/// CancellationSource being null means no loop is running.
	/// </summary>
	private Task Task = null;
	private CancellationTokenSource CancellationSource = null;

	private readonly List<IQueryChangeNotification> Notifications
		= new List<IQueryChangeNotification>();


	public QueryChangeConnection(ILogger<QueryChangeConnection> logger, IOptionsMonitor<QueryChangeSettings> options )
	{
		Logger = logger;
		Options = options;
	}

	#region Public Properties

	public string ConnectionString { get; private set; } = null;

	public string QueueName { get; private set; } = null;

	#endregion

	#region Public Methods

	public async Task AddNotificationAsync(IQueryChangeNotification notification, CancellationToken cancellationToken)
	{
		// Thread safe add to list
		lock( Notifications )
		{
			// Never allow duplicates (no reason, just good practice)
			if (Notifications.Contains(notification)) throw new Exception("Duplicate Notification Entry");

			// Add notification to internal list
			Notifications.Add(notification);

			// First registration must start runner
			if (CancellationSource is null )
			{
				// Create abort source
				CancellationSource = new CancellationTokenSource();

				// Save connection string (is needed after start broker delegate)
				ConnectionString = notification.ConnectionString;
				// Only the first notification sets ConnectionString and QueueName. Later ones
				// share them because the factory keys connections by the same pair.
				QueueName = notification.NotificationQueue;

				// Launch connection management
				CancellationToken token = CancellationSource.Token;
				Task = Task.Run(() => RunAsync(token));
			}
		}

		// Registration with the server happens outside the lock, so a slow database does not block
		// other adds or removes.
		Logger?.LogInformation(new EventId(1, "AddNotificationAsync"), "Add notification {0} {1}", QueueName, notification.Sql.ReplaceNewLines(" "));

		// Queue notification request with server; a rejected request fails the add, while the
		// notification stays listed, so a stop removes it and the loop retries it meanwhile
		Exception exception = await notification.RequestNotificationAsync(true, cancellationToken);
		if (exception is not null) throw exception;
	}

	public async Task RemoveNotificationAsync(IQueryChangeNotification notification, CancellationToken cancellationToken)
	{
		// IMPORTANT: Once this method returns the connection could be reused within milliseconds.
		//            New calls would wait on internal lock for triggering the stop and complete before new addition.
		//            We need to lock and complete everything from stopping to wait from new initialization

		Task task;

		// Thread safe remove from list
		lock( Notifications)
		{
			// Fail when not found
			if (!Notifications.Contains(notification)) throw new Exception("Notification entry not found");

			// Remove from notification list
			Notifications.Remove(notification);

			// All need to be removed to stop listening
			if (Notifications.Count > 0) return;

			// The last notification is removed, trigger connection abort
			CancellationSource.Cancel();
			// Clearing CancellationSource under the lock lets a following add start a fresh loop
			// at once, even while the old task is still finishing.
			CancellationSource = null;

			// Do not remove connection from parent list (we want reuse)
			task = Task;
		}

		// Awaiting the old task ensures the shared connection is no longer in use when this
		// returns. Cancellation during the retry delay is caught by RunAsync, so the await does
		// not throw.
		Logger?.LogInformation(new EventId(1, "RemoveNotificationAsync"), "Remove notification {0} {1}", QueueName, notification.Sql.ReplaceNewLines(" "));

		// Wait for communication complete so we know we are not on connection any more
		await task;
	}

	#endregion


	#region Connection Lifetime Manager

	/// <summary>
	/// Loops until cancelled: it re-registers, then opens a connection and blocks for one batch of
	/// messages. Any error other than cancellation is logged, and the next pass waits 10 seconds
	/// and then forces re-registration plus a synthetic recovery message.
	/// </summary>
	private async Task RunAsync(CancellationToken cancellationToken)
	{
		bool failed = false;
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				// Reconnect with delay on repeated failure
				if (failed)
				{
					await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
				}

				// Recover all pending notifications
				await RecoverAsync(failed, cancellationToken);
				// The flag is cleared only after recovery succeeds. If recovery throws, the next
				// pass delays and recovers again.
				failed = false;

				// Connect to the database
				using (SqlClient.SqlConnection connection = await ConnectAsync(cancellationToken))
				{
					// Wait for notification message
					await WaitAsync(connection, cancellationToken);
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation ends the loop quietly, so the task awaited by
				// RemoveNotificationAsync completes without faulting.
				break;
			}
			catch (Exception e)
			{
				Logger?.LogError(new EventId(1, "RunAsync"), e, "Error during notification {0}", QueueName);
				failed = true;
			}
		}
	}

	private async Task<SqlClient.SqlConnection> ConnectAsync(CancellationToken cancellationToken)
	{
		// Each watch cycle uses a new connection, which the caller's using statement disposes
		// after one wait.
		SqlClient.SqlConnection connection = new SqlClient.SqlConnection(ConnectionString);
		try
		{
			// Ensure connection open
			if (connection.State != SD.ConnectionState.Open)
			{
				await connection.OpenAsync(cancellationToken);
			}

			Logger.LogDebug(new EventId(1, "ConnectAsync"), "Connected {0} {1}", connection.WorkstationId, connection.ClientConnectionId);
			return connection;
		}
		catch (Exception e)
		{
			Logger.LogError(new EventId(1, "ConnectAsync"), e, "Connection Failed");

			// Discard partial connection
			connection.Dispose();

			// Fail and reconnect
			throw;
		}
	}

    #endregion

    #region Notification Request Processing

    private async Task WaitAsync(SqlClient.SqlConnection connection, CancellationToken cancellationToken)
	{
		List<QueryChangeMessage> messages = await WaitMessages(connection, cancellationToken);

		await ProcessAsync(messages, cancellationToken);
	}

	private async Task<List<QueryChangeMessage>> WaitMessages(SqlClient.SqlConnection connection, CancellationToken cancellationToken)
	{
		using (SqlClient.SqlCommand command = new SqlClient.SqlCommand())
		{
            // If the wait returns empty every watchdog period, a broken or failed-over connection
            // is noticed within one period and then reopened.
            TimeSpan watchdog = Options?.CurrentValue.WatchdogTimeout ?? TimeSpan.FromSeconds(120);

			command.Connection = connection;
			// The command timeout is 30 seconds longer than the server-side WAITFOR timeout, so an
			// idle queue ends by an empty result rather than a client timeout. With 120 seconds:
			// WAITFOR 120000 ms, CommandTimeout 150 s.
			command.CommandTimeout = (int)(watchdog + TimeSpan.FromSeconds(30)).TotalSeconds;
			// Doubling ']' keeps the queue name inside its bracketed identifier.
			command.CommandText = string.Format("WAITFOR ( RECEIVE * FROM [{0}] ), TIMEOUT {1}", QueueName?.Replace("]", "]]"), (int)watchdog.TotalMilliseconds);

			SqlClient.SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);

			// Process all messages
			return await ReadAsync(reader, cancellationToken);
		}
	}
	private async Task<List<QueryChangeMessage>> ReadAsync(SqlClient.SqlDataReader reader, CancellationToken cancellationToken)
	{
		List<QueryChangeMessage> messages = new List<QueryChangeMessage>();

		// An empty result means the WAITFOR timeout elapsed.
		if (!reader.HasRows)
		{
			// No messages; only notification that wait timeout has passed
			return messages;
		}

		// Read all messages
		while(await reader.ReadAsync(cancellationToken))
		{
			// Select all query notifications
			if ((string)reader["message_type_name"] != "http://schemas.microsoft.com/SQL/Notifications/QueryNotification") continue;

			// Extract message stream
			object buffer = reader["message_body"];
			// Only query notification message types are parsed; other message types are skipped.
			if (buffer is null) continue;

			// <QueryNotification xmlns = "http://schemas.microsoft.com/SQL/Notifications/QueryNotification" id="3" type="change" source="data" info="insert"><Message>300</Message></QueryNotification>
			var xml = XDocument.Parse(System.Text.Encoding.Unicode.GetString((byte[])buffer).Substring(1));

			// Parse all attributes
			if (!Enum.TryParse<SqlClient.SqlNotificationInfo>((string)xml.Root.Attribute("info"), true, out SqlClient.SqlNotificationInfo info)) info = SqlClient.SqlNotificationInfo.Unknown;
			// Unknown attribute values map to Unknown instead of throwing, so a single odd message
			// does not drop the whole batch.
			if (!Enum.TryParse<SqlClient.SqlNotificationType>((string)xml.Root.Attribute("type"), true, out SqlClient.SqlNotificationType type)) type = SqlClient.SqlNotificationType.Unknown;
			if (!Enum.TryParse<SqlClient.SqlNotificationSource>((string)xml.Root.Attribute("source"), true, out SqlClient.SqlNotificationSource source)) source = SqlClient.SqlNotificationSource.Unknown;

			// Find first descendant elemenet (anywhere)
			string id = xml.Root.Descendants().First().Value;

			Logger?.LogDebug(new EventId(1, "ReadAsync"), "Message {0}:{1} {2} {3} {4}", QueueName, id, info, type, source  );

			// Populate messaage
			messages.Add(new QueryChangeMessage()
			{
				Name = id,
				DateTime = reader.GetDateTime(reader.GetOrdinal("message_enqueue_time")),
				Info = info,
				Source = source,
				Type = type
			});
		}

		// Processed
		return messages;
	}

	/// <summary>
	/// Each message group is matched to its notification by the id the server echoes back, which is
	/// the NotificationId used at registration. Because RequestNotificationAsync assigns a new id,
	/// only the latest registration matches.
	/// </summary>
	private async Task ProcessAsync(List<QueryChangeMessage> messages, CancellationToken cancellationToken)
	{
		// Group messages by notification identifiers - all messages are processed in one require and all errors are thrown on completion (there is no filter for this, just resubmit required)
		foreach (var group in messages.GroupBy(m => m.Name))
		{
			// A registration error is thrown before callbacks for this group run, so the loop
			// enters failure recovery.
			IQueryChangeNotification notification;

			// Get corresponding notification (not found when 3rd party access occurs)
			lock (Notifications)
			{
				// The lookup happens under the lock, but the re-request and callbacks run outside
				// it, so a slow callback does not block add or remove.
				notification = Notifications.FirstOrDefault(n => n.NotificationId == group.Key);
			}

			// Locals lost its registration
			if (notification is null) continue;

			// Reissue notification when needed
			if (!group.Any(g => g.Type == SqlClient.SqlNotificationType.Subscribe))
			{
				// Issue notification request with server
				Exception exception = await notification.RequestNotificationAsync(true, cancellationToken);

				// Throw request registration error
				if (exception is not null) throw exception;
			}


			// Condense message and omit duplicates
			List<QueryChangeMessage> update = group
				.GroupBy(m => new { m.Type, m.Info, m.Source })
				.Select(g => new QueryChangeMessage()
				{
					Name = group.Key,
					DateTime = g.Min(i => i.DateTime),
					Info = g.Key.Info,
					Type = g.Key.Type,
					Source = g.Key.Source,
				})
				.ToList();

			// Raise or queue notification
			await notification.RaiseNotificationAsync(update, cancellationToken);
		}
	}

	#endregion

	#region Notification Recover

	/// <summary>
	/// Re-issues every registration. The flag is passed as "always", so after a failure every
	/// registration is re-issued and callbacks get a Client/Error message, because changes during
	/// the outage were not observed.
	/// </summary>
	private async Task RecoverAsync(bool failed, CancellationToken cancellationToken)
	{
		// Prevent locking while invoke recover into locked code
		IQueryChangeNotification[] local;

		// Lock notification list
		lock (Notifications)
		{
			// Copy all registered notification and avoid repetitive locking
			local = Notifications.ToArray();
        }

        // Update notification requests for all registered notification (no need to lock)
        foreach (IQueryChangeNotification notification in local)
		{
			// Recover all notifications
			Exception exception = await notification.RequestNotificationAsync(failed, cancellationToken);

			// Report outside lock and fail (exception already logged)
			if (exception is not null)
			{
				// The first failed registration aborts recovery, and the loop retries all of them
				// after the delay.
				throw exception;
			}

			// Synthetic notification to trigger recover
			if (failed)
			{
				Logger?.LogWarning(new EventId(1, "RecoverAsync"), "Recovery {0} {1}", QueueName, notification.Sql.ReplaceNewLines(" "));

				// Create synthetic message
				List<QueryChangeMessage> recovery = new List<QueryChangeMessage>()
				{
					new QueryChangeMessage()
					{
						// The name is taken after the re-request, so it carries the new id.
						Name = notification.NotificationId,
						DateTime = DateTimeOffset.Now,
						Type = SqlClient.SqlNotificationType.Unknown,
						Info = SqlClient.SqlNotificationInfo.Error,
						Source = SqlClient.SqlNotificationSource.Client,
					}
				};
				
				// Queue notification synthetic message to recover
				await notification.RaiseNotificationAsync(recovery, cancellationToken);
			}
		}
	}

	#endregion

}
