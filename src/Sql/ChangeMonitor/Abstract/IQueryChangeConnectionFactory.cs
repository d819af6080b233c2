/*
 * Contract that attaches a notification to a shared listener when it starts, and detaches it when
 * it stops.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Sql.ChangeMonitor.Abstract;

public interface IQueryChangeConnectionFactory
{
    Task StartListeningAsync(IQueryChangeNotification notification, CancellationToken cancellationToken);

    Task StopListeningAsync(IQueryChangeNotification notification, CancellationToken cancellationToken);
}
