using System;

namespace Platform.Sql.ChangeMonitor;

public class QueryChangeSettings
{
	#region Public Properties

	// Wait period to exit connection to detect connection termination, thus supperting multiple server failover conditions
	public TimeSpan WatchdogTimeout { get; set; } = TimeSpan.FromSeconds(120); // 2 minutes is default

	#endregion
}
