using System;
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Abstract;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;

namespace Platform.EntityFramework.Implementation
{
    /// <summary>
    /// Context factory for EF
    /// </summary>
    public class DatabseContextFactory<T> : IDatabaseContextFactory<T> where T : DbContext
    {
        /// <summary>
        /// Store options for context
        /// </summary>
        protected readonly DbContextOptionsBuilder<T> Options;
        
        /// <summary>
        /// connection string for context
        /// </summary>
        public string ConnectionString
        {
            get
            {
                // Only valid when the options were configured for SQL Server; otherwise the
                // extension is missing.
                return Options.Options.GetExtension<SqlServerOptionsExtension>().ConnectionString;
            }
        }

        /// <summary>
        /// Create context factory
        /// </summary>
        /// <param name="options"></param>
        public DatabseContextFactory(DbContextOptionsBuilder<T> options)
        {
            Options = options;
        }

        /// <summary>
        /// Create a new instance of the context with new connection
        /// </summary>
        /// <returns></returns>
        public T CreateContext()
        {
            // The context type must have a public constructor taking the options, or creation
            // fails at run time.
            return (T)Activator.CreateInstance(typeof(T), Options.Options);
        }
    }
}
