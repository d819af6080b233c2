namespace Platform.Sql.ChangeMonitor.Abstract;

public interface IQueryChangeNotificationFactory
{
    /// <summary>
    /// Returns a new, unstarted notification.
    /// </summary>
    IQueryChangeNotification Create();
}
