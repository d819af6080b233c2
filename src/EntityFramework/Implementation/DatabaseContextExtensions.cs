using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace Platform.EntityFramework.Implementation
{
    /// <summary>
    /// Custom extensions to DatabseContext
    /// </summary>
    public static class DatabaseContextExtensions
    {
        /// <summary>
        /// Get single scalar response from an sql query 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static async Task<object> GetSqlSingleResponseAsync(this DbContext context, string sql,
            CancellationToken cancellationToken)
        {
            // The connection comes from the context, so it is left as it was found: closed again
            // only when this method opened it, never disposed.
            DbConnection connection = context.Database.GetDbConnection();
            bool opened = connection.State == ConnectionState.Closed;
            try
            {
                // Opens only when closed so a connection the context already opened is reused as
                // is.
                if (opened) connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = sql;
                    // Runs inside the context's current transaction, if any.
                    command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                    // Uses the context's command timeout when set, otherwise 60 seconds.
                    command.CommandTimeout = context.Database.GetCommandTimeout() ?? 60;
                    using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);

                    // Only the first column of the first row is read; an empty result returns
                    // null.
                    if (await reader.ReadAsync(cancellationToken))
                    {
                        return reader[0]; //return first item 
                    }

                    return null;
                }
            }
            finally
            {
                if (opened) connection.Close();
            }
        }

        /// <summary>
        /// get id of a database
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static async Task<string> GetDatabaseIdAsync(this DbContext context,
            CancellationToken cancellationToken)
        {
            // Throws if the query returns no row, since the null result is dereferenced.
            return (await context.GetSqlSingleResponseAsync(@"SELECT DB_ID()", cancellationToken)).ToString();
        }

        /// <summary>
        /// Save changes with auto recovery and reload
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static Task<int> SaveChangesWithAutoRecoveryAsync(this DbContext context, CancellationToken cancellationToken)
        {
            return context.SaveChangesWithAutoRecoveryAsync(true, cancellationToken);
        }

        /// <summary>
        /// Save changes with auto recovery from concurrency conflicts
        /// </summary>
        /// <param name="context"></param>
        /// <param name="acceptChangesOnSave"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static async Task<int> SaveChangesWithAutoRecoveryAsync(this DbContext context,
            bool acceptChangesOnSave = true, CancellationToken cancellationToken = default)
        {
            int savechangesResult = 0;
            // Runs up to 21 save attempts (i from 0 to 20); the last failure is rethrown.
            for (int i = 0; i <= 20; i++)
            {
                try
                {
                    // On success the loop exits and this count is returned.
                    savechangesResult = await context.SaveChangesAsync(acceptChangesOnSave, cancellationToken);
                    break;
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    if (i == 20) throw;
                    var entities = ex.Entries.ToArray();
                    for (int j = 0; j < entities.Length; j++)
                    {
                        var entry = entities[j];
                        switch (entry.State)
                        {
                            // Conflicting updates and deletes are dropped by marking the entry
                            // unchanged, so the next attempt does not resend them and the stored
                            // values win.
                            case EntityState.Modified:
                                entry.State = EntityState.Unchanged;
                                break;
                            case EntityState.Deleted:
                                entry.State = EntityState.Unchanged;
                                break;
                            default:
                                // Other states are refreshed from the database before the next
                                // attempt.
                                await entry.ReloadAsync(cancellationToken);
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any other error is retried without changes until the last attempt, then
                    // rethrown.
                    if (i == 20) throw;
                }
            }

            return savechangesResult;
        }

        /// <summary>
        /// Get migration extension
        /// </summary>
        /// <param name="database"></param>
        /// <returns></returns>
        public static IMigrator GetMigrator(this DatabaseFacade database)
        {
            // Resolves the migrator from the context's internal service provider.
            return database.GetService<IMigrator>();
        }
    }
}
