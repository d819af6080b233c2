/*
 * Builds contexts of type T from one shared options builder and reads the SQL Server connection
 * string held in those options.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Implementation
{
    public class DatabaseContextFactory<T> : IDatabaseContextFactory<T> where T : DbContext
    {
        protected readonly DbContextOptionsBuilder<T> Options;

        public DatabaseContextFactory(DbContextOptionsBuilder<T> options) => Options = options;

        /// <summary>
        /// GetExtension throws when the options carry no SQL Server extension.
        /// </summary>
        public string ConnectionString => Options.Options.GetExtension<SqlServerOptionsExtension>().ConnectionString;

        /// <summary>
        /// T needs a public constructor that accepts its options; each call returns a new context.
        /// </summary>
        public T CreateContext() => (T)Activator.CreateInstance(typeof(T), Options.Options);
    }
}
