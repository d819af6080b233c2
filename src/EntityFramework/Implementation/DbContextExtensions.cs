/*
 * Extension helpers for a context: running a raw query that returns one value on the context's own
 * connection, reading the database id through it, saving with repeated retries, and getting the
 * migrator service.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Implementation
{
    public static class DbContextExtensions
    {
        public static async Task<object> GetSqlSingleResponseAsync(this DbContext context, string sql, CancellationToken cancellationToken)
        {
            // This is the context's own connection, so it is left as it was found: closed again
            // only when opened here, never disposed.
            var connection = context.Database.GetDbConnection();
            // Records whether this method must open the connection, so that the finally block
            // closes it only in that case.
            var opened = connection.State == ConnectionState.Closed;
            try
            {
                if (opened)
                {
                    connection.Open();
                }
                using (var command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = sql;
                    // Runs inside the context's current transaction, if any.
                    command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                    // Uses the context's command timeout, or 60 seconds when none is set.
                    command.CommandTimeout = context.Database.GetCommandTimeout() ?? 60;
                    using var reader = await command.ExecuteReaderAsync(cancellationToken);
                    if (await reader.ReadAsync(cancellationToken))
                    {
                        // Only the first column of the first row is returned; a query with no rows
                        // yields null.
                        return reader[0];
                    }
                    return null;
                }
            }
            finally
            {
                if (opened) connection.Close();
            }
        }

        public static async Task<string> GetDatabaseIdAsync(this DbContext context, CancellationToken cancellationToken)
        {
            // Returns the SQL Server DB_ID of the connected database, converted to text.
            return (await context.GetSqlSingleResponseAsync($"SELECT DB_ID()", cancellationToken)).ToString();
        }
        public static Task<int> SaveChangesWithAutoRecoveryAsync(this DbContext context, CancellationToken cancellationToken) => context.SaveChangesWithAutoRecoveryAsync(true, cancellationToken);
        
        public static async Task<int> SaveChangesWithAutoRecoveryAsync(this DbContext context, bool acceptChangesOnSave = true, CancellationToken cancellationToken = default)
        {
            // The counter is checked only after a failure, so the save is attempted at most 21
            // times: attempts 0 to 19 are retried, and a failure at 20 is rethrown.
            for (var numberOfRetries = 0;; numberOfRetries++)
            {
                try
                {
                    return await context.SaveChangesAsync(acceptChangesOnSave, cancellationToken);
                }
                catch (DbUpdateConcurrencyException exception)
                {
                    if (numberOfRetries == 20)
                    {
                        throw;
                    }

                    // Copies the entries into an array before any of their states are changed
                    // below.
                    var entities = exception.Entries.ToArray();

                    foreach (var entity in entities)
                    {
                        switch (entity.State)
                        {
                            case EntityState.Deleted:
                            case EntityState.Modified:
                                // Detaching deleted and modified entries drops their pending
                                // changes from the next attempt; any other entry is reloaded with
                                // current database values instead.
                                entity.State = EntityState.Detached;
                                break;
                            default:
                                await entity.ReloadAsync(cancellationToken);
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any other exception is retried at once, with tracked state unchanged, under
                    // the same limit.
                    if (numberOfRetries == 20)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the migrator from the context's internal service provider.
        /// </summary>
        public static IMigrator GetMigrator(this DatabaseFacade database) => database.GetService<IMigrator>();
    }
}
