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
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Expressions;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Platform.EntityFramework.Abstract;
using Platform.Services;
// ReSharper disable PossibleNullReferenceException

// ReSharper disable UnusedVariable


namespace Platform.EntityFramework.Implementation
{
    /// <summary>
    /// Extension methods that read Entity Framework Core internals by reflection to recover a
    /// query's DbContext and SQL text, and to register server-side query notifications.
    /// </summary>
    public static class IQueryableSqlExtensions
    {
        private static readonly TypeInfo QueryCompilerTypeInfo = typeof(QueryCompiler).GetTypeInfo();
        private static readonly FieldInfo QueryCompilerField = typeof(EntityQueryProvider).GetField("_queryCompiler", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Whether this non-public property exists selects which group of internal members the
        /// static constructor resolves and which branch GetDbContext and GetSql take.
        /// </summary>
        private static readonly PropertyInfo DependenciesProperty = typeof(RelationalQueryContextFactory).GetProperty("Dependencies", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Single throws during type initialization if the field is absent, which makes every
        /// member of this class unusable.
        /// </summary>
        private static readonly FieldInfo DataBaseField = QueryCompilerTypeInfo.DeclaredFields.Single(x => x.Name == "_database");
        private static readonly PropertyInfo DatabaseDependenciesField = typeof(Database).GetTypeInfo().DeclaredProperties.Single(x => x.Name == "Dependencies");
        private static readonly PropertyInfo NodeTypeProviderField;
        private static readonly MethodInfo CreateQueryParserMethod;
        private static readonly PropertyInfo StateManagerField;
        private static readonly FieldInfo QueryModelGeneratorField;
        private static readonly PropertyInfo QueryContextFactoryDependenciesProperty;

        /// <summary>
        /// Only one group of members is resolved here, and the other group stays null. GetDbContext
        /// and GetSql must therefore branch on the same test.
        /// </summary>
        static IQueryableSqlExtensions()
        {
            if (DependenciesProperty == null)
            {
                NodeTypeProviderField = QueryCompilerTypeInfo.DeclaredProperties.Single(x => x.Name == "NodeTypeProvider");
                CreateQueryParserMethod = QueryCompilerTypeInfo.DeclaredMethods.First(x => x.Name == "CreateQueryParser");
                StateManagerField = typeof(QueryContextFactory).GetProperty("StateManager", BindingFlags.Instance | BindingFlags.NonPublic);
            }
            else
            {
                QueryModelGeneratorField = QueryCompilerTypeInfo.DeclaredFields.First(x => x.Name == "_queryModelGenerator");
                QueryContextFactoryDependenciesProperty = typeof(QueryContextFactory).GetTypeInfo().DeclaredProperties.Single(x => x.Name == "Dependencies");
            }
        }

        public static string GetConnectionString(this DbContext context)
        {
            return context.Database.GetDbConnection().ConnectionString;
        }

        /// <summary>
        /// If GetDbContext yields null, the call below throws NullReferenceException.
        /// </summary>
        public static string GetConnectionString(this IQueryable query)
        {
            var context = query.GetDbContext();
            return context.GetConnectionString();
        }

        // https://stackoverflow.com/questions/38124475/how-to-get-idbcontext-from-a-iqueryable

        public static DbContext GetDbContext(this IQueryable query)
        {
            // Each branch reads only the members the static constructor set for that branch.
            if (DependenciesProperty != null)
                return query.GetDbContext2();
            else
                return query.GetDbContext1();
        }

        /// <summary>
        /// Reads the state manager from the query context factory. Returns null when the value is
        /// neither a LazyRef of a state manager nor a state manager.
        /// </summary>
        private static DbContext GetDbContext1(this IQueryable query)
        {
            // The provider must be an EntityQueryProvider, or GetValue throws ArgumentException.
            // The cast below also requires a relational provider.
            var queryCompiler = (QueryCompiler)QueryCompilerField.GetValue(query.Provider);

            var queryContextFactory = (RelationalQueryContextFactory)queryCompiler.GetType().GetField("_queryContextFactory", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(queryCompiler);

            var _queryContextFactoryProperty = typeof(QueryContextFactory).GetProperty("StateManager", BindingFlags.Instance | BindingFlags.NonPublic);
            object value = StateManagerField.GetValue(queryContextFactory);
            // The state manager may be wrapped in a LazyRef. It is unwrapped so the check below
            // sees the manager itself.
            if (value is LazyRef<IStateManager> lazyRef)
            {
                value = lazyRef.Value;
            }

            if (value is IStateManager stateManager)
            {
                return stateManager.Context;
            }


            return null;
        }

        /// <summary>
        /// Reads CurrentDbContext from the factory's Dependencies object by name. If that value is
        /// not an ICurrentDbContext, the as-cast yields null and the return line throws.
        /// </summary>
        private static DbContext GetDbContext2(this IQueryable query)
        {
            var queryCompiler = (QueryCompiler)QueryCompilerField.GetValue(query.Provider);

            var queryContextFactory = (RelationalQueryContextFactory)queryCompiler.GetType().GetField("_queryContextFactory", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(queryCompiler);

            var _dependcncies = QueryContextFactoryDependenciesProperty.GetValue(queryContextFactory);
            var _currentDbContext = _dependcncies.GetType().GetProperty("CurrentDbContext", BindingFlags.Instance | BindingFlags.Public).GetValue(_dependcncies) as ICurrentDbContext;
            return _currentDbContext.Context;
        }


        /// <summary>
        ///     EntityFramework core 1.1 does not conver non parameterized queries
        /// </summary>
        public static string GetSql<TEntity>(this IQueryable<TEntity> query) where TEntity : class
        {
            // Only DbSets and queries built on them are accepted, for example not a List's
            // AsQueryable(). The check runs before any reflection touches the provider.
            if (!(query is EntityQueryable<TEntity>) && !(query is InternalDbSet<TEntity>))
                throw new ArgumentException("Invalid query");

            if (DependenciesProperty != null)
                return GetSql2<TEntity>(query);
            else
                return GetSql1<TEntity>(query);
        }

        /// <summary>
        /// Parses the expression with the compiler's own Remotion.Linq parser, compiles it with a
        /// relational model visitor and returns the first generated statement.
        /// </summary>
        private static string GetSql1<TEntity>(IQueryable<TEntity> query) where TEntity : class
        {
            var queryCompiler = (IQueryCompiler)QueryCompilerField.GetValue(query.Provider);
            var database = (Database)DataBaseField.GetValue(queryCompiler);
            var nodeTypeProvider = (Remotion.Linq.Parsing.Structure.INodeTypeProvider)NodeTypeProviderField.GetValue(queryCompiler);
            var queryParser = (Remotion.Linq.Parsing.Structure.IQueryParser)CreateQueryParserMethod.Invoke(queryCompiler, new object[] { nodeTypeProvider });
            //don't use extension method!
            var queryModel = queryParser.GetParsedQuery(query.Expression);

            var compilerDependencies = (DatabaseDependencies)DatabaseDependenciesField.GetValue(database);
            var modelVisitor = (RelationalQueryModelVisitor)compilerDependencies.QueryCompilationContextFactory.Create(false).CreateQueryModelVisitor();
            // Compiling the executor fills modelVisitor.Queries as a side effect, so this call
            // must come before the line that reads them.
            modelVisitor.CreateQueryExecutor<TEntity>(queryModel); //use tentity type if is interface (linq)
            
            // First throws InvalidOperationException when no statement was generated. Any
            // statement after the first is dropped.
            var sql = modelVisitor.Queries.First().ToString();

            // Adds the schema to names right after FROM or JOIN, e.g. "FROM [Orders] AS [o]"
            // becomes "FROM [dbo].[Orders] AS [o]". Matching is case-sensitive.
            sql = Regex.Replace(sql, @"(FROM\s+)\[", @"$1[dbo].[");
            sql = Regex.Replace(sql, @"(JOIN\s+)\[", @"$1[dbo].[");

            return sql;
        }

        /// <summary>
        /// Same steps as GetSql1, but the query model comes from the compiler's QueryModelGenerator
        /// instead of a parser built here.
        /// </summary>
        private static string GetSql2<TEntity>(IQueryable<TEntity> query) where TEntity : class
        {
            var queryCompiler = (QueryCompiler)QueryCompilerField.GetValue(query.Provider);
            var _querymodelgeneratorpropertydepent = new Func<QueryCompiler, QueryModelGenerator>(i => (QueryModelGenerator)QueryModelGeneratorField.GetValue(i));

            var ex = query.Expression;

            var p = _querymodelgeneratorpropertydepent(queryCompiler);
            var querymodel=p.ParseQuery(ex);
            var database = (IDatabase)DataBaseField.GetValue(queryCompiler);

            var visitor = (RelationalQueryModelVisitor)((DatabaseDependencies)DatabaseDependenciesField.GetValue(database)).QueryCompilationContextFactory.Create(false).CreateQueryModelVisitor();
            // Fills visitor.Queries and must run before it is read.
            visitor.CreateQueryExecutor<TEntity>(querymodel);
            var sql = visitor.Queries.First().ToString();
                       
            sql = Regex.Replace(sql, @"(FROM\s+)\[", @"$1[dbo].[");
            sql = Regex.Replace(sql, @"(JOIN\s+)\[", @"$1[dbo].[");


            return sql;
        }

        /// <summary>
        /// Runs the query's SQL once on its own connection with a notification request attached.
        /// The server then messages the named service when the results change. Returned rows are
        /// discarded.
        /// </summary>
        public static async Task RequestNotificationAsync<TEntity>(
            this IQueryable<TEntity> query,
            string service,
            string name,
            TimeSpan? timeout = default,
            CancellationToken cancellationToken = default)
            where TEntity : class
        {
            using (var connection = new SqlConnection(query.GetConnectionString()))
            {
                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync(cancellationToken);

                using (var command = new SqlCommand(query.GetSql(), connection))
                {
                    // A null timeout becomes 0. Fractional seconds are truncated, so 90.7 seconds
                    // gives 90.
                    command.Notification = new System.Data.Sql.SqlNotificationRequest(
                        name,
                        $"Service={service}",
                        timeout == null ? 0 : (int)timeout.Value.TotalSeconds);
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Resolves a notification from the static ServiceLocator, sets the asynchronous callback,
        /// starts it for this query and returns it. IQueryChangeNotificationEF must be registered,
        /// or GetService yields null and the next line throws.
        /// </summary>
        public static async Task<Platform.Sql.ChangeMonitor.Abstract.IQueryChangeNotification> SetNotificationAsync<T>(
         this IQueryable<T> source,
         Func<System.Collections.Generic.List<Sql.ChangeMonitor.QueryChangeMessage>, CancellationToken, Task> callback = default,
         CancellationToken cancellationToken = default) where T : class
        {
            if (ServiceLocator.Provider == null)
                throw new NullReferenceException("ServiceLocator is not initialized");

            var notification = ServiceLocator.Provider.GetService<Abstract.IQueryChangeNotificationEF>();
            notification.CallbackAsync = callback;
            await notification.StartAsync(source, cancellationToken);
            return notification;
        }

        /// <summary>
        /// Synchronous variant: it sets Callback and leaves CallbackAsync as resolved. Both
        /// overloads default the callback, so a call that passes no callback cannot be resolved by
        /// the compiler.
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
