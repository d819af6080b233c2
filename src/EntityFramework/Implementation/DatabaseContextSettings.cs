using System;
using Platform.EntityFramework.Enums;

namespace Platform.EntityFramework.Implementation
{
    /// <summary>
    /// Context for database migration
    /// </summary>
    public class DatabaseContextSettings
    {
        /// <summary>
        /// Custom connection string
        /// </summary>
        public static string DefaultConnectionString { get; set; }
        /// <summary>
        /// Backup mode
        /// </summary>
        public DatabaseBackupMode? DatabaseBackupMode { get; set; }

        /// <summary>
        /// Migration mode
        /// </summary>
        public DatabaseMigrationMode? DatabaseMigrationMode { get; set; }

        /// <summary>
        /// Account creation mode
        /// </summary>
        public DatabaseAccountCreationMode? DatabaseAccountCreationMode { get; set; }

        /// <summary>
        /// connection string for db context
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// get connection string
        /// </summary>
        /// <returns></returns>
        public virtual string GetConnectionString()
        {
            // A value set on this instance takes precedence over the static default shared by all
            // instances.
            string connectionString = ConnectionString ?? DefaultConnectionString;

            // Fails when neither this instance nor the static default holds a connection string.
            if (connectionString == null) throw new ApplicationException(@"Default connection string not set from code");

            return connectionString;
        }
    }
}
