/*
 * Adapts the base query change notification to EF queries. StartAsync<T> takes the connection
 * string of the query's DbContext and its dbo-qualified SQL from the IQueryableSqlExtensions
 * helpers, then passes both with the token to the base StartAsync. A query that is not rooted in
 * EF throws ArgumentException before the base start runs.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Platform.EntityFramework.Abstract;
using Platform.Sql.ChangeMonitor;
using Platform.Sql.ChangeMonitor.Abstract;

namespace Platform.EntityFramework.Implementation
{
    public class QueryChangeNotificationEF : QueryChangeNotification, IQueryChangeNotificationEF
    {
        public QueryChangeNotificationEF(ILogger<QueryChangeNotification> logger, IQueryChangeConnectionFactory connectionFactory)
            : base(logger, connectionFactory)
        {
        }

        public Task StartAsync<T>(IQueryable<T> query, CancellationToken cancellationToken) where T : class
        {
            return StartAsync(query.GetConnectionString(), query.GetSql(), cancellationToken);
        }
    }
}
