using System;
using SqlClient = System.Data.SqlClient;

namespace Platform.Sql.ChangeMonitor;

/// <summary>
/// One query notification message received from the broker queue (or a synthetic recovery message).
/// Name carries the NotificationId the notification was registered with.
/// </summary>
public class QueryChangeMessage
{
	#region Public Properties

	public string Name { get; set; }

	public DateTimeOffset DateTime { get; set; }

	public SqlClient.SqlNotificationInfo Info { get; set; }

	public SqlClient.SqlNotificationSource Source { get; set; }

	public SqlClient.SqlNotificationType Type { get; set; }

	#endregion
}
