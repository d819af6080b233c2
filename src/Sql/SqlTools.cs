/*
 * Runs SQL text against SQL Server through ADO.NET and builds catalog administration helpers on
 * top of that runner. Each entry point splits the text with SqlSplitter and opens its own
 * connection for the call. It then runs the trimmed, non-empty commands one by one, either with
 * autocommit, inside one transaction, or stopping at the first command to read back a single
 * value. The admin helpers fill fixed T-SQL templates with escaped catalog, login or table names
 * and pass them to Execute or GetResult. They ask for a catalog-less connection when the target
 * catalog may not exist yet or is about to be dropped. The only shared state is the connection
 * string, which is set once in the constructor.
 */
using Platform.Extensions;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Sql
{
    /// <summary>
    /// Every synchronous method has an async twin built the same way, so a change to one usually
    /// has to be repeated in the other.
    /// </summary>
    public class SqlTools
    {
        /// <summary>
        /// Read-only after construction; the catalog helpers parse InitialCatalog out of it on
        /// every call instead of caching it.
        /// </summary>
        private readonly string ConnectionString;

        /// <summary>
        /// {0} takes a value escaped with EscapeLiteral; the query yields one row holding 1 when
        /// the catalog exists and no row otherwise.
        /// </summary>
        private const string CheckIfCatalogExistsQuery = "SELECT 1 FROM sys.databases WHERE name = N'{0}'";

        /// <summary>
        /// {0} is the catalog name as a string literal and {1} as a bracketed identifier. Switching
        /// to SINGLE_USER WITH ROLLBACK IMMEDIATE first rolls back and disconnects other sessions,
        /// which would otherwise keep DROP DATABASE from running.
        /// </summary>
        private const string DropCatalogIfExistsQuery = @"IF EXISTS(SELECT 1 FROM master.sys.databases WHERE  Name = N'{0}')
            BEGIN
                ALTER DATABASE [{1}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
                DROP DATABASE [{1}]
            END";

        /// <summary>
        /// Same placeholders as the drop template; nothing happens when a database with that name
        /// already exists.
        /// </summary>
        private const string CreateCatalogIfNotExistsQuery = "IF NOT EXISTS(SELECT name FROM sys.databases WHERE name = N'{0}') BEGIN CREATE DATABASE [{1}] END";

        /// <summary>
        /// {2} is the backup file path as a string literal; the path is resolved on the server, not
        /// on the client running this code.
        /// </summary>
        private const string BackupCatalogIfExistsQuery = "IF EXISTS(SELECT name FROM sys.databases WHERE name = N'{0}') BEGIN BACKUP DATABASE [{1}] TO DISK = '{2}' END";

        /// <summary>
        /// {0} is the login as a literal, used both in the existence check and in
        /// sp_addsrvrolemember. {1} is the bracketed login name and {2} is the server role. Only
        /// CREATE LOGIN is inside the IF block, so the role membership call runs even when the
        /// login already existed.
        /// </summary>
        private const string CreateWindowsLoginQuery = @"IF NOT EXISTS(SELECT name FROM master.sys.server_principals WHERE name = '{0}')
            BEGIN
                CREATE LOGIN[{1}] FROM WINDOWS
            END
            GO
            exec sp_addsrvrolemember '{0}', '{2}';
            GO";

        /// <summary>
        /// Returns -1 typed as bigint when the VersionInfo table is absent, so either branch yields
        /// a bigint that GetFluentMigrationVersion can unbox to long.
        /// </summary>
        private const string GetFluentMigrationVersionQuery = @"IF NOT EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[VersionInfo]') AND type in (N'U'))
            SELECT CONVERT( bigint, -1 ) 
            ELSE SELECT TOP 1 Version FROM VersionInfo ORDER BY Version DESC";

        /// <summary>
        /// {0} sits inside both a literal and brackets in the OBJECT_ID argument, while {1} is only
        /// bracketed. When the table is missing the query yields an empty string; otherwise it
        /// yields the highest MigrationId in ordinal sort order.
        /// </summary>
        private const string GetEntityFrameworkMigrationVersionQuery = @"IF NOT EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[{0}]') AND type in (N'U')) 
                SELECT '' ELSE SELECT TOP 1 MigrationId FROM [{1}] ORDER BY [MigrationId] DESC";

        /// <summary>
        /// The broker queries target CURRENT, meaning the catalog of the connection, which is why
        /// their callers never blank InitialCatalog. ROLLBACK IMMEDIATE ends other sessions' open
        /// transactions so the ALTER does not wait on them.
        /// </summary>
        private readonly string EnableServiceBrokerQuery = "ALTER DATABASE CURRENT SET ENABLE_BROKER WITH ROLLBACK IMMEDIATE";

        private readonly string DisableServiceBrokerQuery = "ALTER DATABASE CURRENT SET DISABLE_BROKER WITH ROLLBACK IMMEDIATE";

        private readonly string CreateNewServiceBrokerQuery = "ALTER DATABASE CURRENT SET NEW_BROKER WITH ROLLBACK IMMEDIATE";

        /// <summary>
        /// {0} is the catalog name as a literal. When is_broker_enabled is not 1, NEW_BROKER gives
        /// the database a fresh broker identifier and ENABLE_BROKER then turns it on.
        /// </summary>
        private readonly string RecreateServiceBrokerIfNotEnabledQuery = @"IF (SELECT is_broker_enabled FROM sys.databases WHERE name = '{0}') <> 1
BEGIN
    ALTER DATABASE CURRENT SET NEW_BROKER WITH ROLLBACK IMMEDIATE
    ALTER DATABASE CURRENT SET ENABLE_BROKER WITH ROLLBACK IMMEDIATE
END
";

        /// <summary>
        /// The string is not parsed here, so a malformed connection string only fails on the first
        /// call that builds a SqlConnectionStringBuilder or opens a connection.
        /// </summary>
        public SqlTools(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Doubles single quotes for text placed inside '...' or N'...'; for example, O'Neil
        /// becomes O''Neil. Null stays null, and string.Format turns a null argument into nothing.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets for names placed inside [...]; for example, a]b becomes a]]b so
        /// the bracket cannot end the identifier early.
        /// </summary>
        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }

        /// <summary>
        /// Lets callers pass only the SQL text; this overload wins over the optional-parameter one
        /// when one argument is given.
        /// </summary>
        public void Execute(string sql)
        {
            Execute(sql, false);
        }

        /// <summary>
        /// Runs each split command as its own autocommit statement on one connection. If a later
        /// command throws, the earlier ones stay applied.
        /// </summary>
        public void Execute(string sql, bool ignoreCatalog = false)
        {
            var connectionString = ConnectionString;
            // A blank InitialCatalog makes SQL Server use the login's default database, which is
            // needed when the configured catalog does not exist yet or is about to be dropped.
            if (ignoreCatalog)
            {
                connectionString = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                }.ConnectionString;
            }

            var sqlSplitter = new SqlSplitter();
            // The splitter output is enumerated lazily by the loop below, after the connection is
            // already open.
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (var connection = new SqlConnection(connectionString))
            {
                // A newly constructed SqlConnection is always Closed, so this check always opens
                // it.
                if (connection.State == System.Data.ConnectionState.Closed) connection.Open();
                // Trimming and skipping empty pieces keeps blank segments between separators from
                // being sent as empty commands.
                foreach (var strCommand in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = strCommand;
                        // 480 seconds, or eight minutes per command, which leaves room for long
                        // statements such as backups and drops.
                        command.CommandTimeout = 480;
                        command.ExecuteNonQuery();
                    }
                }
                // The using block would close the connection on dispose anyway; this only closes
                // it earlier on the success path.
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
        }

        /// <summary>
        /// Lets callers pass a token without also passing ignoreCatalog.
        /// </summary>
        public Task ExecuteAsync(string sql, CancellationToken cancellationToken)
        {
            return ExecuteAsync(sql, false, cancellationToken);
        }

        /// <summary>
        /// Mirrors Execute; the token is observed while opening the connection and while running
        /// each command.
        /// </summary>
        public async Task ExecuteAsync(string sql, bool ignoreCatalog = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            var connectionString = ConnectionString;
            if (ignoreCatalog)
            {
                connectionString = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                }.ConnectionString;
            }

            var sqlSplitter = new SqlSplitter();
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (var connection = new SqlConnection(connectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed) await connection.OpenAsync(cancellationToken);
                foreach (var strCommand in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = strCommand;
                        command.CommandTimeout = 480;
                        await command.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
        }

        public void ExecuteWithinTransaction(string sql)
        {
            ExecuteWithinTransaction(sql, false);
        }

        /// <summary>
        /// All commands share one transaction. An exception from any of them skips Commit, and
        /// disposing the uncommitted transaction rolls back every earlier command.
        /// </summary>
        public void ExecuteWithinTransaction(string sql, bool ignoreCatalog = false)
        {
            var connectionString = ConnectionString;
            if (ignoreCatalog)
            {
                connectionString = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                }.ConnectionString;
            }

            var sqlSplitter = new SqlSplitter();
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (var connection = new SqlConnection(connectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed) connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var strCommand in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = strCommand;
                            command.CommandTimeout = 480;
                            // SqlClient rejects a command on a connection with a pending local
                            // transaction unless the command is enlisted in that transaction.
                            command.Transaction = transaction;
                            command.ExecuteNonQuery();
                        }
                    }
                    // Reached only after every command has succeeded.
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
        }

        public Task ExecuteWithinTransactionAsync(string sql, CancellationToken cancellationToken)
        {
            return ExecuteWithinTransactionAsync(sql, false, cancellationToken);
        }

        /// <summary>
        /// Async form of ExecuteWithinTransaction. BeginTransaction and Commit still run
        /// synchronously; only opening and executing are awaited.
        /// </summary>
        public async Task ExecuteWithinTransactionAsync(string sql, bool ignoreCatalog = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            var connectionString = ConnectionString;
            if (ignoreCatalog)
            {
                connectionString = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                }.ConnectionString;
            }

            var sqlSplitter = new SqlSplitter();
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (var connection = new SqlConnection(connectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed) await connection.OpenAsync(cancellationToken);
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var strCommand in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = strCommand;
                            command.CommandTimeout = 480;
                            command.Transaction = transaction;
                            await command.ExecuteNonQueryAsync(cancellationToken);
                        }
                    }
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
        }

        /// <summary>
        /// Returns the first column of the first row produced by the first non-empty command, or
        /// null when that command returns no rows. The method returns inside the loop, so later
        /// commands never run. Commit is never reached on that path either, so the transaction is
        /// disposed without being committed.
        /// </summary>
        public object GetResult(string sql, bool ignoreCatalog = false)
        {
            var connectionString = ConnectionString;
            if (ignoreCatalog)
            {
                connectionString = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                }.ConnectionString;
            }

            var sqlSplitter = new SqlSplitter();
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (var connection = new SqlConnection(connectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed) connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var strCommand in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = strCommand;
                            command.CommandTimeout = 480;
                            command.Transaction = transaction;
                            // The reader is disposed when the method returns, before the
                            // transaction and connection are disposed.
                            using var reader = command.ExecuteReader();
                            if (reader.Read())
                            {
                                return reader[0];
                            }
                            return null;
                        }
                    }
                    // Reached only when the split text contains no non-empty command, in which
                    // case the method returns null.
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            return null;
        }

        /// <summary>
        /// Async twin of GetResult with the same first-command, first-value behaviour.
        /// </summary>
        public async Task<object> GetResultAsync(string sql, bool ignoreCatalog = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            var connectionString = ConnectionString;
            if (ignoreCatalog)
            {
                connectionString = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                }.ConnectionString;
            }

            var sqlSplitter = new SqlSplitter();
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (var connection = new SqlConnection(connectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed) await connection.OpenAsync(cancellationToken);
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var strCommand in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = strCommand;
                            command.CommandTimeout = 480;
                            command.Transaction = transaction;
                            using var reader = await command.ExecuteReaderAsync(cancellationToken);
                            if (await reader.ReadAsync(cancellationToken))
                            {
                                return reader[0];
                            }
                            return null;
                        }
                    }
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            return null;
        }

        /// <summary>
        /// This behaves like GetResult, but it always uses the catalog from the connection string
        /// and commits the transaction once the reader is closed.
        /// </summary>
        public object CallProcedure(string sql)
        {
            // Like GetResult, only the first non-empty command runs and yields a single value. A
            // null result covers both an empty result set and SQL text with no commands.
            var sqlSplitter = new SqlSplitter();
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (var connection = new SqlConnection(ConnectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed) connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var strCommand in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = strCommand;
                            command.CommandTimeout = 480;
                            command.Transaction = transaction;
                            using var reader = command.ExecuteReader();
                            var result = reader.Read() ? reader[0] : null;
                            // The reader must be closed before Commit, because SqlClient does not
                            // allow the commit while a reader is still open on the connection.
                            reader.Close();
                            transaction.Commit();
                            return result;
                        }
                    }
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            // Only returned when every split piece was empty.
            return null;
        }

        /// <summary>
        /// Async twin of CallProcedure; Commit and reader closing are synchronous.
        /// </summary>
        public async Task<object> CallProcedureAsync(string sql, CancellationToken cancellationToken = default(CancellationToken))
        {
            var sqlSplitter = new SqlSplitter();
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (var connection = new SqlConnection(ConnectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed) await connection.OpenAsync(cancellationToken);
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var strCommand in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = strCommand;
                            command.CommandTimeout = 480;
                            command.Transaction = transaction;
                            using var reader = await command.ExecuteReaderAsync(cancellationToken);
                            var result = await reader.ReadAsync(cancellationToken) ? reader[0] : null;
                            reader.Close();
                            transaction.Commit();
                            return result;
                        }
                    }
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            return null;
        }

        /// <summary>
        /// Runs against a catalog-less connection, because connecting to a catalog that does not
        /// exist would fail before the query could answer.
        /// </summary>
        public bool CheckIfCatalogExists()
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            return GetResult(string.Format(CheckIfCatalogExistsQuery, EscapeLiteral(catalog)), true) != null;
        }

        public async Task<bool> CheckIfCatalogExistsAsync()
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            return (await GetResultAsync(string.Format(CheckIfCatalogExistsQuery, EscapeLiteral(catalog)), true)) != null;
        }

        public void DropCatalogIfExists(string catalog = null)
        {
            // Null or empty falls back to the catalog named in the connection string.
            if (string.IsNullOrEmpty(catalog)) catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            // The same name is escaped twice: once for the N'...' lookup and once for the [...]
            // identifier.
            var sql = string.Format(DropCatalogIfExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog));
            Execute(sql, true);
        }

        public Task DropCatalogIfExistsAsync(string catalog = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrEmpty(catalog)) catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var sql = string.Format(DropCatalogIfExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog));
            return ExecuteAsync(sql, true, cancellationToken);
        }

        /// <summary>
        /// Creates the catalog named in the connection string from a catalog-less connection, since
        /// that catalog cannot be connected to before it exists.
        /// </summary>
        public void CreateCatalogIfNotExists()
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var sql = string.Format(CreateCatalogIfNotExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog));
            Execute(sql, true);
        }

        public Task CreateCatalogIfNotExistsAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var sql = string.Format(CreateCatalogIfNotExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog));
            return ExecuteAsync(sql, true, cancellationToken);
        }

        /// <summary>
        /// Builds catalog_timestamp[_name]_vVersion_suffix.bak, where the version is that of the
        /// entry assembly and the suffix comes from a new Guid. The name part is omitted when name
        /// is null.
        /// </summary>
        private string GetBackupFileName(string name, string catalog)
        {
            var version = Assembly.GetEntryAssembly().GetName().Version;
            // Local time with fourteen digits, year down to second, so names sort chronologically
            // within one time zone.
            string suffix = string.Format("{0:yyyyMMddHHmmss}", DateTime.Now);
            var filename = string.Format("{0}_{1}", catalog, suffix);
            if (name != null) {
                filename += "_" + name;
            }
            filename += string.Format("_v{0}", version);
            // The Guid part keeps two backups taken in the same second from colliding.
            filename += string.Format("_{0}.bak", Guid.NewGuid().ToCompactString());
            return filename;
        }

        public void BackupCatalogIfExists(string name = null)
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            // The file name includes the catalog name, so it is escaped as a literal before going
            // inside TO DISK = '...'.
            var sql = string.Format(BackupCatalogIfExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog), EscapeLiteral(GetBackupFileName(name, catalog)));
            Execute(sql, true);
        }

        public Task BackupCatalogIfExistsAsync(string name = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var sql = string.Format(BackupCatalogIfExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog), EscapeLiteral(GetBackupFileName(name, catalog)));
            return ExecuteAsync(sql, true, cancellationToken);
        }

        /// <summary>
        /// Runs on a catalog-less connection because logins and server roles are server-level
        /// objects.
        /// </summary>
        public void CreateWindowsLogin(string username, string role)
        {
            var sql = string.Format(CreateWindowsLoginQuery, EscapeLiteral(username), EscapeIdentifier(username), EscapeLiteral(role));
            Execute(sql, true);
        }

        public async Task CreateWindowsLoginAsync(string username, string role, CancellationToken cancellationToken = default(CancellationToken))
        {
            var sql = string.Format(CreateWindowsLoginQuery, EscapeLiteral(username), EscapeIdentifier(username), EscapeLiteral(role));
            await ExecuteAsync(sql, true, cancellationToken);
        }

        /// <summary>
        /// Reads the highest VersionInfo version from the configured catalog. The result is null
        /// when the table exists but has no rows, and both that case and a missing table give -1.
        /// </summary>
        public long GetFluentMigrationVersion()
        {
            var result = GetResult(SqlTools.GetFluentMigrationVersionQuery, false);
            if (result == null) return -1;
            // Unboxing works only because the query's columns are bigint; any other column type
            // would throw InvalidCastException here.
            return (long)result;
        }

        public async Task<long> GetFluentMigrationVersionAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var result = await GetResultAsync(SqlTools.GetFluentMigrationVersionQuery, false, cancellationToken);
            if (result == null) return -1;
            return (long)result;
        }

        /// <summary>
        /// Returns the latest MigrationId from the named migrations table, or an empty string when
        /// the table is missing or has no rows.
        /// </summary>
        public string GetEntityFrameworkMigrationVersion(string migrations)
        {
            // Bracket escaping comes first because {0} ends up inside brackets within a literal;
            // for example, it's]log becomes it's]]log, and quote doubling then gives it''s]]log.
            var sql = string.Format(GetEntityFrameworkMigrationVersionQuery, EscapeLiteral(EscapeIdentifier(migrations)), EscapeIdentifier(migrations));
            var result = GetResult(sql, false);
            if (result == null) return "";
            return (string)result;
        }

        public async Task<string> GetEntityFrameworkMigrationVersionAsync(string migrations, CancellationToken cancellationToken = default(CancellationToken))
        {
            var sql = string.Format(GetEntityFrameworkMigrationVersionQuery, EscapeLiteral(EscapeIdentifier(migrations)), EscapeIdentifier(migrations));
            var result = await GetResultAsync(sql, false, cancellationToken);
            if (result == null) return "";
            return (string)result;
        }

        /// <summary>
        /// Acts on the catalog from the connection string, so that catalog must already exist.
        /// </summary>
        public void EnableServiceBroker()
        {
            Execute(EnableServiceBrokerQuery, false);
        }

        public Task EnableServiceBrokerAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return ExecuteAsync(EnableServiceBrokerQuery, false, cancellationToken);
        }

        public void DisableServiceBroker()
        {
            Execute(DisableServiceBrokerQuery, false);
        }

        public Task DisableServiceBrokerAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return ExecuteAsync(DisableServiceBrokerQuery, false, cancellationToken);
        }

        public void CreateNewServiceBroker()
        {
            Execute(CreateNewServiceBrokerQuery, false);
        }

        public Task CreateNewServiceBrokerAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return ExecuteAsync(CreateNewServiceBrokerQuery, false, cancellationToken);
        }

        /// <summary>
        /// The catalog name is used only for the is_broker_enabled lookup; the ALTER statements act
        /// on the connected catalog, which is the same one.
        /// </summary>
        public void RecreateServiceBrokerIfNotEnabled()
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var sql = string.Format(RecreateServiceBrokerIfNotEnabledQuery, EscapeLiteral(catalog));
            Execute(sql, false);
        }

        public Task RecreateServiceBrokerIfNotEnabledAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var sql = string.Format(RecreateServiceBrokerIfNotEnabledQuery, EscapeLiteral(catalog));
            return ExecuteAsync(sql, false, cancellationToken);
        }
    }
}
