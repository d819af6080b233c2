using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Platform.EntityFramework.Implementation;
using Platform.Extensions;
using Platform.Sql.ChangeMonitor.Abstract;
using Platform.Tasks;
using SD = System.Data;
using SqlClient = System.Data.SqlClient;
using Req = System.Data.Sql;

namespace Platform.Sql.ChangeMonitor;

/// <summary>
/// One watched query. Each successful or attempted registration replaces NotificationId, because
/// the server rejects a duplicate id.
/// </summary>
public class QueryChangeNotification : IQueryChangeNotification
{
    #region Dependency

    private readonly IQueryChangeConnectionFactory ConnectionFactory;
    private readonly ILogger Logger;

    public QueryChangeNotification(ILogger<QueryChangeNotification> logger, IQueryChangeConnectionFactory connectionFactory)
    {
        // Save dependency injections
        this.ConnectionFactory = connectionFactory;

        // Generate initial uniqe naming - all names must be unique per registration
        this.NotificationId = Guid.NewGuid().ToString();

        // Default notification service broker and message queue names
        this.NotificationBroker = "ChangeNotifications";
        this.NotificationQueue = "ChangeMessages";

        // Default service lifetime (max 120 days)
        this.Timeout = TimeSpan.FromDays(120);

        // Save dependency injection
        this.Logger = logger;
    }

    #endregion

    #region Public Properties

    #region IQueryChangeNotification implementation

    /// <summary>
    /// Set when a registration attempt throws. When "allways" is false, RequestNotificationAsync
    /// only retries if this flag is set.
    /// </summary>
    public bool HasLastRquestFailed { get; set; } = false;

    public string NotificationId { get; private set; }

    public string ConnectionString { get; private set; }

    public string Sql { get; private set; }

    public string NotificationBroker { get; set; }

    public string NotificationQueue { get; set; }

    public TimeSpan Timeout { get; set; }

    public Func<List<QueryChangeMessage>, CancellationToken, Task> CallbackAsync { get; set; }

    public Action<List<QueryChangeMessage>> Callback { get; set; }

    #endregion

    #endregion

    #region Public Methods

    #region IQueryChangeNotification implementation

    /// <summary>
    /// Sql and ConnectionString must be set before registering, because the connection reads them
    /// during AddNotificationAsync.
    /// </summary>
    public async Task StartAsync(string connectionString, string sql, CancellationToken cancellationToken)
    {
        // Reference for external errors
        Sql = sql;

        // Store connection string
        ConnectionString = connectionString;

        // Register with connection factory
        await ConnectionFactory.StartListeningAsync(this, cancellationToken);
    }

    public async Task StopAsync( CancellationToken cancellationToken )
    {
        // Request unregister from connection factory
        await ConnectionFactory.StopListeningAsync(this, cancellationToken);
    }
    #endregion

    #region IRequestDependency implementation

    /// <summary>
    /// Serialized per instance, so concurrent re-requests cannot interleave id changes. Failures
    /// are returned rather than thrown so callers choose when to fail; cancellation still throws.
    /// </summary>
    public async Task<Exception> RequestNotificationAsync(bool allways, CancellationToken cancellationToken)
    {
        try
        {
            // Get exclusive access
            using ( await Monitor.LockAsync(cancellationToken) )
            {
                // Skip request when not failed
                if (!allways && !HasLastRquestFailed) return null;

                // Update name so server doesn't return error (ID must be unique)
                NotificationId = Guid.NewGuid().ToString();

                // Invoke the connection and generate a notification request
                Logger?.LogDebug(new EventId(1, "RequestNotificationAsync"), "SqlNotification Request Registration {0}:{1} = {2}", NotificationQueue, NotificationId, Sql.ReplaceNewLines(" "));

                // Clear fail flag optimistically
                HasLastRquestFailed = false;

                using (SqlClient.SqlConnection connection = new SqlClient.SqlConnection(ConnectionString))
                {
                    // Ensure connection is open
                    if (connection.State != SD.ConnectionState.Open)
                    {
                        await connection.OpenAsync(cancellationToken);
                    }

                    // Create the command and execute to register for notification
                    using (SqlClient.SqlCommand command = new SqlClient.SqlCommand(Sql, connection))
                    {
                        // Running the query with this request attached subscribes to changes in
                        // its result, and the server reports them to the named broker service.
                        command.Notification = new Req.SqlNotificationRequest(NotificationId, "Service=" + NotificationBroker, (int)Timeout.TotalSeconds);
                        await command.ExecuteNonQueryAsync(cancellationToken);

                        // Success
                        return null;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            // Indicate failure on retry
            HasLastRquestFailed = true;

            // Log failed request as warning
            Logger.LogWarning(new EventId(2, "RequestNotificationAsync"), e, "SqlNotification Request Registration Failure (retry pending) {0}:{1} = {2}", NotificationQueue, NotificationId, Sql.ReplaceNewLines(" "));

            // Succeed to avoid termination on failed registration
            return e;
        }
    }

    /// <summary>
    /// Both callbacks run if set, the async one first. An exception in either propagates to the
    /// connection loop.
    /// </summary>
    public async Task RaiseNotificationAsync(List<QueryChangeMessage> messages, CancellationToken cancellationToken)
    {
        // Inform observers
        if (CallbackAsync is not null)
        {
            // Asynchronous request
            await CallbackAsync(messages, cancellationToken);
        }

        // Synchronous callback
        Callback?.Invoke(messages);
    }

    #endregion

    #endregion

    #region Nonpublic Properties

    private readonly AsyncMonitor Monitor = new AsyncMonitor();

    #endregion

}
