/*
 * Extension methods that reach from an EF Core query back to its DbContext and connection string,
 * turn the query into SQL, and register SQL Server query notifications for it. GetDbContext walks
 * EF internals by reflection: provider, then query compiler, then query context factory, then that
 * factory's Dependencies, which hold the current context. GetSql accepts only EF-rooted queries
 * and prefixes unqualified FROM/JOIN table names with the dbo schema. RequestNotificationAsync
 * runs that SQL on its own SqlConnection with a notification request attached.
 * SetNotificationAsync resolves an IQueryChangeNotificationEF from the global ServiceLocator and
 * starts it on the query.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Platform.EntityFramework.Abstract;
using Platform.Services;
// ReSharper disable PossibleNullReferenceException

// ReSharper disable UnusedVariable


namespace Platform.EntityFramework.Implementation
{
    public static class IQueryableSqlExtensions
    {
        /// <summary>
        /// Non-public field of EntityQueryProvider that holds the query compiler, looked up once by
        /// name. GetField returns null when no such field exists, and reading the context would
        /// then throw on first use.
        /// </summary>
        private static readonly FieldInfo QueryCompilerField = typeof(EntityQueryProvider).GetField("_queryCompiler", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// The query context factory's non-public Dependencies property, which holds the current context.
        /// </summary>
        private static readonly PropertyInfo DependenciesProperty = typeof(RelationalQueryContextFactory).GetProperty("Dependencies", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Takes the string from the DbConnection that EF holds for this context; the connection is
        /// not opened here.
        /// </summary>
        public static string GetConnectionString(this DbContext context)
        {
            return context.Database.GetDbConnection().ConnectionString;
        }

        /// <summary>
        /// Works only for queries that GetDbContext can resolve, that is, those whose provider is
        /// an EntityQueryProvider; any other provider makes the reflective field read throw.
        /// </summary>
        public static string GetConnectionString(this IQueryable query)
        {
            var context = query.GetDbContext();
            return context.GetConnectionString();
        }

        // https://stackoverflow.com/questions/38124475/how-to-get-idbcontext-from-a-iqueryable

        public static DbContext GetDbContext(this IQueryable query)
        {
            return query.GetDbContextFromDependencies();
        }

        /// <summary>
        /// Reads CurrentContext from the factory's Dependencies object by name. If that value is
        /// not an ICurrentDbContext, the as-cast yields null and the return line throws.
        /// </summary>
        private static DbContext GetDbContextFromDependencies(this IQueryable query)
        {
            // Step one: from the provider to its QueryCompiler. The cast throws if the provider
            // holds some other compiler implementation.
            var queryCompiler = (QueryCompiler)QueryCompilerField.GetValue(query.Provider);

            // The query context factory is read by field name on the runtime compiler type and is
            // not cached, so a missing field surfaces here as a null reference.
            var queryContextFactory = (RelationalQueryContextFactory)queryCompiler.GetType().GetField("_queryContextFactory", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(queryCompiler);

            // Dependencies comes from the cached PropertyInfo. Its runtime type is then probed for
            // a public CurrentContext property, so the concrete dependencies class is never
            // referenced.
            var dependencies = DependenciesProperty.GetValue(queryContextFactory);
            var currentDbContext = dependencies.GetType().GetProperty("CurrentContext", BindingFlags.Instance | BindingFlags.Public).GetValue(dependencies) as ICurrentDbContext;
            return currentDbContext.Context;
        }


        /// <summary>
        ///     EntityFramework core 1.1 does not conver non parameterized queries
        /// </summary>
        public static string GetSql<TEntity>(this IQueryable<TEntity> query) where TEntity : class
        {
            // Only a DbSet, or a query built from one, gets through. A LINQ-to-objects IQueryable
            // throws ArgumentException here, before any SQL is generated.
            if (!(query is EntityQueryable<TEntity>) && !(query is InternalDbSet<TEntity>))
                throw new ArgumentException("Invalid query");

            return GetSqlFromQueryString<TEntity>(query);
        }

        /// <summary>
        /// Takes the SQL from EF's ToQueryString() and adds the schema to names right after FROM or
        /// JOIN that have none, e.g. "FROM [Orders] AS [o]" becomes "FROM [dbo].[Orders] AS [o]" and
        /// "FROM [sales].[Items]" stays. Matching is case-sensitive.
        /// </summary>
        private static string GetSqlFromQueryString<TEntity>(IQueryable<TEntity> query) where TEntity : class
        {
            // ToQueryString renders SQL for the provider in use, with any parameter values written
            // as declarations ahead of the statement.
            var sql = query.ToQueryString();
                       
            sql = Regex.Replace(sql, @"(FROM\s+)\[(?=[^\]]*\](?!\.))", @"$1[dbo].[");
            // Only FROM and JOIN positions are rewritten; every other bracketed name keeps its
            // text.
            sql = Regex.Replace(sql, @"(JOIN\s+)\[(?=[^\]]*\](?!\.))", @"$1[dbo].[");


            return sql;
        }

        /// <summary>
        /// Sends a query notification request for the query's SQL: service becomes the "Service="
        /// options string, and name is passed as the request's user data. The timeout is cut to
        /// whole seconds, so 90 s gives 90 and 1.9 s gives 1; null sends 0.
        /// </summary>
        public static async Task RequestNotificationAsync<TEntity>(
            this IQueryable<TEntity> query,
            string service,
            string name,
            TimeSpan? timeout = default,
            CancellationToken cancellationToken = default)
            where TEntity : class
        {
            // Uses a separate SqlConnection built from the context's connection string, so the
            // context's own connection is left untouched; the using block closes it again.
            using (var connection = new SqlConnection(query.GetConnectionString()))
            {
                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync(cancellationToken);

                // GetSql throws for non-EF queries only at this point, after the connection has
                // already been opened.
                using (var command = new SqlCommand(query.GetSql(), connection))
                {
                    command.Notification = new System.Data.Sql.SqlNotificationRequest(
                        name,
                        $"Service={service}",
                        timeout == null ? 0 : (int)timeout.Value.TotalSeconds);
                    // The query runs only to register the subscription; any rows it returns are
                    // discarded.
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// The callback receives the list of change messages together with a cancellation token.
        /// The notification object is resolved from the global provider and gets the callback
        /// before StartAsync, so the callback is in place before monitoring begins. The started
        /// object is then returned to the caller.
        /// </summary>
        public static async Task<Platform.Sql.ChangeMonitor.Abstract.IQueryChangeNotification> SetNotificationAsync<T>(
         this IQueryable<T> source,
         Func<System.Collections.Generic.List<Sql.ChangeMonitor.QueryChangeMessage>, CancellationToken, Task> callback = default,
         CancellationToken cancellationToken = default) where T : class
        {
            // Throws NullReferenceException when the global locator has not been set up, rather
            // than returning null.
            if (ServiceLocator.Provider == null)
                throw new NullReferenceException("ServiceLocator is not initialized");

            // GetService returns null if IQueryChangeNotificationEF is not registered, and the
            // assignment on the next line then throws.
            var notification = ServiceLocator.Provider.GetService<Abstract.IQueryChangeNotificationEF>();
            notification.CallbackAsync = callback;
            await notification.StartAsync(source, cancellationToken);
            return notification;
        }

        /// <summary>
        /// Same flow as the overload above, but a synchronous callback is assigned to Callback
        /// instead of CallbackAsync.
        /// </summary>
        public static async Task<Platform.Sql.ChangeMonitor.Abstract.IQueryChangeNotification> SetNotificationAsync<T>(
            this IQueryable<T> source,
            Action<System.Collections.Generic.List<Sql.ChangeMonitor.QueryChangeMessage>> callback = default,
            CancellationToken cancellationToken = default) where T : class
        {
            if (ServiceLocator.Provider == null)
                throw new NullReferenceException("ServiceLocator is not initialized");

            var notification = ServiceLocator.Provider.GetService<Abstract.IQueryChangeNotificationEF>();
            notification.Callback = callback;
            await notification.StartAsync(source, cancellationToken);
            return notification;
        }
    }
}
