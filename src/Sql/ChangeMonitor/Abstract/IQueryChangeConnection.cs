/*
 * Contract for a shared listener that holds a set of notifications, adding and removing them
 * asynchronously with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Sql.ChangeMonitor.Abstract;

public interface IQueryChangeConnection
{
	Task AddNotificationAsync(IQueryChangeNotification notification, CancellationToken cancellationToken);

	Task RemoveNotificationAsync(IQueryChangeNotification notification, CancellationToken cancellationToken);
}
