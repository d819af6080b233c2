/*
 * Describes one query registration: its server-side identifier, connection string and SQL, broker
 * service and queue names, lifetime, and the callbacks that receive change messages. Client code
 * calls StartAsync and StopAsync. The shared connection calls RequestNotificationAsync to register
 * with the server again and RaiseNotificationAsync to deliver grouped messages.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.EntityFramework.Implementation;

namespace Platform.Sql.ChangeMonitor.Abstract;

public interface IQueryChangeNotification
{
    #region Public Properties 

    // Client Configuration
    
    string NotificationId { get; } // dependency property

    string ConnectionString { get; } // dependency property

    string Sql { get; }

    string NotificationBroker { get; set; }

    string NotificationQueue { get; set; }

    TimeSpan Timeout { get; set; }

    /// <summary>
    /// True after a registration attempt failed, so a non-forced request retries it instead of
    /// skipping.
    /// </summary>
    bool HasLastRquestFailed { get; } // internal property

    Func<List<QueryChangeMessage>, CancellationToken, Task> CallbackAsync { get; set; }

    Action<List<QueryChangeMessage>> Callback { get; set; }

    #endregion
    #region Public Methods

    // Client Requests

    Task StartAsync(string connectionString, string sql, CancellationToken cancellationToken);

    Task StopAsync( CancellationToken cancellationToken);

    // Connection Requests
    
    Task<Exception> RequestNotificationAsync(bool force, CancellationToken cancellationToken);

    Task RaiseNotificationAsync(List<QueryChangeMessage> messages, CancellationToken cancellationToken);

    #endregion

}
