/*
 * Extends the change-notification contract so that monitoring can start straight from an EF query
 * of class entities, with cancellation.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.Sql.ChangeMonitor.Abstract;

namespace Platform.EntityFramework.Abstract
{
    public interface IQueryChangeNotificationEF : IQueryChangeNotification
    {
        Task StartAsync<T>(IQueryable<T> query, CancellationToken cancellationToken) where T : class;
    }
}
