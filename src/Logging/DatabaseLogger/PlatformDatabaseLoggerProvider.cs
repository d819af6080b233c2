/*
 * Stores each batch handed over by the batch logger base in a SQL Server table, opening a fresh
 * connection for every batch. The first successful call on an instance creates the table if it is
 * absent. Each batch is then inserted row by row inside one transaction that is committed at the
 * end. Afterwards, when retention is configured, rows older than the cutoff are deleted at most
 * once per calendar day. The two fields carry this state between calls on the same instance.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging.DatabaseLogger
{
    /// <summary>
    /// Options of the database logger ("Logging:Database").
    /// </summary>
    public class PlatformDatabaseLoggerOptions : PlatformBatchLoggerOptions
    {
        /// <summary>
        /// Gets or sets the SQL Server connection string.
        /// </summary>
        public string ConnectionString { get; set; } = null;

        /// <summary>
        /// Gets or sets the table name (optionally "schema.table").
        /// </summary>
        public string TableName { get; set; } = "Log";
    }

    /// <summary>
    /// Batch logger provider inserting each batch into a SQL Server table, created when missing.
    /// </summary>
    [ProviderAlias("Database")]
    public class PlatformDatabaseLoggerProvider : PlatformBatchLoggerProvider<PlatformDatabaseLoggerOptions>
    {
        /// <summary>
        /// Set only after the create-if-missing command succeeds, so a failed attempt is repeated
        /// with the next batch.
        /// </summary>
        private bool _TableChecked;
        /// <summary>
        /// MinValue never equals today, so the first batch with retention enabled runs the purge.
        /// </summary>
        private DateTime _RetentionDate = DateTime.MinValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformDatabaseLoggerProvider"/> class.
        /// </summary>
        /// <param name="loggingSection">The "Logging" configuration section.</param>
        public PlatformDatabaseLoggerProvider(IConfigurationSection loggingSection) : base(loggingSection, "Database")
        {
        }

        /// <inheritdoc />
        protected override async Task WriteMessagesAsync(IReadOnlyList<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
        {
            // Null or empty falls back to the Log table.
            string tableName = string.IsNullOrEmpty(ProviderOptions.TableName) ? "Log" : ProviderOptions.TableName;
            // Each dot-separated part is bracket-quoted with ] doubled, so "dbo.My]Log" becomes
            // "[dbo].[My]]Log]"; the quoted form is spliced into the SQL text because table names
            // cannot be passed as parameters.
            string table = string.Join(".", tableName.Split('.').Select(p => "[" + p.Replace("]", "]]") + "]"));

            using (SqlConnection connection = new SqlConnection(ProviderOptions.ConnectionString))
            {
                await connection.OpenAsync(cancellationToken);

                if (!_TableChecked)
                {
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        // OBJECT_ID receives the unquoted name as a parameter while CREATE TABLE
                        // uses the quoted form; N'U' restricts the lookup to user tables.
                        command.CommandText = "IF OBJECT_ID(@TableName, N'U') IS NULL CREATE TABLE " + table
                            + " ([Timestamp] datetime NOT NULL, [Level] nvarchar(16) NOT NULL, [Category] nvarchar(512) NULL, [EventId] int NOT NULL,"
                            + " [ThreadId] int NOT NULL, [Message] nvarchar(max) NULL, [Exception] nvarchar(max) NULL)";
                        command.Parameters.Add("@TableName", SqlDbType.NVarChar, 512).Value = tableName;
                        await command.ExecuteNonQueryAsync(cancellationToken);
                    }
                    _TableChecked = true;
                }

                // If any insert throws, the transaction is disposed uncommitted and rolls back, so
                // none of the batch is stored and the exception reaches the caller.
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    foreach (PlatformBatchLoggerMessage message in messages)
                    {
                        using (SqlCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "INSERT INTO " + table + " ([Timestamp], [Level], [Category], [EventId], [ThreadId], [Message], [Exception])"
                                + " VALUES (@Timestamp, @Level, @Category, @EventId, @ThreadId, @Message, @Exception)";
                            command.Parameters.Add("@Timestamp", SqlDbType.DateTime).Value = message.Timestamp;
                            command.Parameters.Add("@Level", SqlDbType.NVarChar, 16).Value = message.LogLevel.ToString();
                            // Null category, message or exception is stored as DBNull in the
                            // nullable columns, while Level holds the enum name, such as Warning.
                            command.Parameters.Add("@Category", SqlDbType.NVarChar, 512).Value = (object)message.Category ?? DBNull.Value;
                            command.Parameters.Add("@EventId", SqlDbType.Int).Value = message.EventId.Id;
                            command.Parameters.Add("@ThreadId", SqlDbType.Int).Value = message.ThreadId;
                            command.Parameters.Add("@Message", SqlDbType.NVarChar).Value = (object)message.Message ?? DBNull.Value;
                            command.Parameters.Add("@Exception", SqlDbType.NVarChar).Value = (object)message.Exception?.ToString() ?? DBNull.Value;
                            await command.ExecuteNonQueryAsync(cancellationToken);
                        }
                    }
                    transaction.Commit();
                }

                // Older rows are deleted once a day.
                int retention = ProviderOptions.RetentionInDays ?? LoggingOptions.RetentionInDays ?? 0;
                // Retention comes from the provider options, then the general logging options,
                // with 0 turning the purge off. With retention 7 on the 10th, rows before midnight
                // of the 3rd go; the date is recorded only after the delete succeeds, so a failed
                // purge is retried on the next batch.
                if (retention > 0 && _RetentionDate != DateTime.Today)
                {
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "DELETE FROM " + table + " WHERE [Timestamp] < @Oldest";
                        command.Parameters.Add("@Oldest", SqlDbType.DateTime).Value = DateTime.Today.AddDays(-retention);
                        await command.ExecuteNonQueryAsync(cancellationToken);
                    }
                    _RetentionDate = DateTime.Today;
                }
            }
        }
    }
}
