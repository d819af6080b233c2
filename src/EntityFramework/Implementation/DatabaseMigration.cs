/*
 * Brings a SQL Server catalog up to date with Entity Framework Core migrations, in the order
 * MigrateAsync sets: reload the options and fill unset modes, log the environment, back up if
 * configured, then read the applied version. When the catalog is missing, unversioned or behind,
 * it gates the run on the migration mode and console consent and applies each pending migration.
 * Afterwards it may create a sysadmin login, and it always finishes by ensuring service broker is
 * enabled. The protected fields carry state between steps, and GetDatabaseVersionsAsync and
 * ExecuteAccountCreationAsync read the SqlTools field that MigrateAsync assigns.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Data.SqlClient;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;

using Platform.Sql;
using Platform.Logging;
using Platform.EntityFramework.Enums;
using Platform.EntityFramework.Abstract;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Platform.EntityFramework.Implementation
{
    /// <summary>
    /// Derived classes choose the context and settings types; the step methods are virtual, so a
    /// subclass can replace one stage while MigrateAsync keeps the order.
    /// </summary>
    public abstract class DatabaseMigration<TContext, TSettings> : IDatabaseMigration
        where TContext : DbContext
        where TSettings : DatabaseContextSettings
    {
        #region Properies

        /// <summary>
        /// Replaced on each MigrateAsync run; its mode properties are also written during a run, by
        /// SetDefaultModes and by the account-creation steps.
        /// </summary>
        protected TSettings        Settings;        // Entity framework settings

        /// <summary>
        /// Assigned at the start of each MigrateAsync run and null until then, so the helpers that
        /// use it depend on being called from that sequence.
        /// </summary>
        protected SqlTools         SqlTools;        // Sql access tools for database management

        protected bool             DatabaseExists;  // Migration database exists on sql server

        /// <summary>
        /// Never null once GetDatabaseVersionsAsync has run; MigrateAsync reads it only when the
        /// catalog exists.
        /// </summary>
        protected string           CurrentVersion;  // Current migration version number

        protected bool             RunMigrations;   // Should we run some data base migrations

        #endregion

        #region Dependancy injection

        protected readonly ILogger                 Logger;                // Logger to output any data

        protected readonly IDatabaseContextFactory<TContext> ContextFactory;        // Class for creating contexts

        protected readonly IOptionsMonitor<TSettings> ContextSettingsMonitor; // Database migration settings

        protected readonly IDatabaseMigrationInput UserInput;                 // Migration request for user

        #endregion

        #region Abstract

        protected abstract string MigrationName { get; }

        protected abstract string MigrationTableName { get; }

        #endregion

        #region Constructor

        public DatabaseMigration
        (
            IDatabaseContextFactory<TContext> contextFactory,
            IOptionsMonitor<TSettings>        settings,
            ILogger<DatabaseMigration<TContext, TSettings>> logger,
            IDatabaseMigrationInput           input)
        {
            Logger = logger;
            UserInput = input;
            ContextFactory = contextFactory;
            ContextSettingsMonitor = settings;
            // Settings is a snapshot taken here so the default modes apply before MigrateAsync
            // runs. MigrateAsync reloads CurrentValue, so later changes to the monitored options
            // replace it.
            Settings = settings.CurrentValue;
            SetDefaultModes();
        }
        #endregion

        #region Methods

        private void SetDefaultModes()
        {
            // Unset modes fall back to backup on start, migrate on start and create the account on
            // request. An unconfigured instance therefore backs up, migrates without asking and
            // prompts for the login in a console.
            Settings.DatabaseBackupMode            = Settings.DatabaseBackupMode           ?? DatabaseBackupMode.BackupOnStart;
            Settings.DatabaseMigrationMode         = Settings.DatabaseMigrationMode        ?? DatabaseMigrationMode.MigrateOnStart;
            Settings.DatabaseAccountCreationMode   = Settings.DatabaseAccountCreationMode  ?? DatabaseAccountCreationMode.CreateOnRequest;
        }

        /// <summary>
        /// On Windows the process counts as interactive when its console window is visible,
        /// elsewhere when the console reports a positive window height; a false result makes the
        /// consent-based modes refuse or skip their prompts.
        /// </summary>
        public static bool IsRunningInteractive() => System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                                                        ? PlatformInvoke.IsWindowVisible(PlatformInvoke.GetConsoleWindow())
                                                        : Console.WindowHeight > 0;

        protected virtual async Task<bool> HasPendingMigrations(CancellationToken cancellationToken = default)
        {
            // Uses a context of its own, disposed after the query; true when at least one
            // migration known to the context is not yet applied to the catalog.
            using (var DatabaseContext = ContextFactory.CreateContext())
                return (await DatabaseContext.Database.GetPendingMigrationsAsync(cancellationToken)).Any();
        }

        protected virtual async Task BackupDatabase(CancellationToken cancellationToken = default)
        {
            Logger.LogDebug(new EventId(1, nameof(BackupDatabase)), $"{MigrationName} Create backup of database");
            // Builds its own SqlTools from the current connection string rather than using the
            // field, and passes MigrationName as the catalog to back up.
            var sqlTools = new SqlTools(Settings.GetConnectionString());
            await sqlTools.BackupCatalogIfExistsAsync(MigrationName, cancellationToken);
        }

        protected virtual async Task GetDatabaseVersionsAsync(CancellationToken cancellationToken = default)
        {
            Logger.LogDebug(new EventId(1, nameof(GetDatabaseVersionsAsync)), $"{MigrationName} Migration retrieve current history version");
            // A null result becomes an empty string, which MigrateAsync treats like a missing
            // catalog, so the run enters the migration branch.
            CurrentVersion = await SqlTools.GetEntityFrameworkMigrationVersionAsync(MigrationTableName, cancellationToken) ?? "";
            Logger.LogInformation(new EventId(2, nameof(GetDatabaseVersionsAsync)), "Current version   : {0}", CurrentVersion);
        }

        protected virtual async Task CheckIfMigrationsCanRunAsync(CancellationToken cancellationToken = default)
        {
            // MigrateNever fails outright, MigrateOnRequest needs a console and a yes answer, and
            // any other mode falls through to the final assignment; each failure logs, flushes so
            // the error is written before the exception leaves, and throws.
            if (Settings.DatabaseMigrationMode == DatabaseMigrationMode.MigrateNever)
            {
                var exception = new ApplicationException("Database version out of date. Make sure your database version is up to date");
                Logger.LogError(new EventId(1, nameof(CheckIfMigrationsCanRunAsync)), exception, exception.Message);
                await Logger.FlushAsync(cancellationToken);
                throw exception;
            }
            if (Settings.DatabaseMigrationMode == DatabaseMigrationMode.MigrateOnRequest)
            {
                if (IsRunningInteractive() == false)
                {
                    var exception = new ApplicationException("Database version out of date. Run server in console mode to start migrations");
                    Logger.LogError(new EventId(2, nameof(CheckIfMigrationsCanRunAsync)), exception, exception.Message);
                    await Logger.FlushAsync(cancellationToken);
                    throw exception;
                }
                // Flushed before prompting so buffered log lines print ahead of the question.
                await Logger.FlushAsync(cancellationToken);
                // Any answer not starting with y, including an empty line, counts as a refusal.
                if (UserInput.RequestConsent("Run database migrations (Y/[N]): ") == false)
                {
                    var exception = new ApplicationException("Database version out of date. Make sure your database version is up to date");
                    Logger.LogError(new EventId(3, nameof(CheckIfMigrationsCanRunAsync)), exception, exception.Message);
                    await Logger.FlushAsync(cancellationToken);
                    throw exception;
                }
            }
            RunMigrations = true;
        }

        protected virtual async Task ExecuteMigrationsAsync(CancellationToken cancellationToken = default)
        {
            Logger.LogInformation(new EventId(1, nameof(ExecuteMigrationsAsync)), "Starting Migrations");
            using (var DatabaseContext = ContextFactory.CreateContext())
            {
                // Each pending id is passed in turn as the target migration, so with A then B
                // pending the catalog is migrated to A, then to B, with a log line for each step.
                var migrator = DatabaseContext.Database.GetService<Microsoft.EntityFrameworkCore.Migrations.IMigrator>();
                var migrations = await DatabaseContext.Database.GetPendingMigrationsAsync(cancellationToken);
                foreach (var migration in migrations)
                {
                    Logger.LogInformation(new EventId(3, nameof(ExecuteMigrationsAsync)), "Running Migration {0}", migration);
                    await migrator.MigrateAsync(migration, cancellationToken);
                }
            }
            Logger.LogInformation(new EventId(4, nameof(ExecuteMigrationsAsync)), "Finished Migrations");
        }

        /// <summary>
        /// Consent only promotes the mode to CreateOnStart. MigrateAsync then performs the actual
        /// creation. A service cannot answer the prompt, so it is not asked and creates nothing.
        /// </summary>
        protected virtual async Task CheckIfAccountCreationCanRunAsync(CancellationToken cancellationToken = default)
        {
            await Logger.FlushAsync(cancellationToken);
            // Without a console, RequestConsent is never called and the mode stays unchanged.
            if (IsRunningInteractive() && UserInput.RequestConsent("Create System account (Y/[N])  : ") == true)
            {
                Settings.DatabaseAccountCreationMode = DatabaseAccountCreationMode.CreateOnStart;
            }
        }

        protected virtual async Task ExecuteAccountCreationAsync(CancellationToken cancellationToken = default)
        {
            Logger.LogInformation(new EventId(1, nameof(ExecuteAccountCreationAsync)), "Creating SYSTEM account in SQL server");
            // Creates a Windows login for the local system account with the sysadmin role, through
            // the SqlTools field.
            await SqlTools.CreateWindowsLoginAsync(@"NT AUTHORITY\SYSTEM", "sysadmin", cancellationToken);
        }

        public void Migrate()
        {
            // Blocks the calling thread until the sequence finishes; a gate's ApplicationException
            // surfaces here unwrapped.
            MigrateAsync().GetAwaiter().GetResult();
        }

        public async Task MigrateAsync(CancellationToken cancellationToken = default)
        {
            Logger.LogInformation(new EventId(1, nameof(MigrateAsync)), $"{MigrationTableName} Starting Migration Checks");
            // Reloads options on every run, so a reloaded configuration takes effect; unset modes
            // get the same defaults as in the constructor.
            Settings = ContextSettingsMonitor.CurrentValue;
            SetDefaultModes();
            SqlTools = new SqlTools(Settings.GetConnectionString());
            Logger.LogInformation(new EventId(2, nameof(MigrateAsync)), "Environment       : {0}", Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"));
            // Setting the Password key to null removes it from the builder, so the logged
            // connection string carries no password.
            Logger.LogInformation(new EventId(2, nameof(MigrateAsync)), "Using database    : {0}", new SqlConnectionStringBuilder(Settings.GetConnectionString()) { ["Password"] = null }.ConnectionString);
            Logger.LogInformation(new EventId(2, nameof(MigrateAsync)), "Logged in as      : {0}\\{1}", Environment.UserDomainName, Environment.UserName);
            Logger.LogInformation(new EventId(2, nameof(MigrateAsync)), "Execution Mode    : {0}", IsRunningInteractive() ? "Console" : "Service");
            // The call is made without the cancellation token.
            DatabaseExists = await SqlTools.CheckIfCatalogExistsAsync();
            Logger.LogInformation(new EventId(2, nameof(MigrateAsync)), "Database Exists   : {0}", DatabaseExists ? "Yes" : "No" );
            Logger.LogInformation(new EventId(2, nameof(MigrateAsync)), "Migration Mode    : {0}", Settings.DatabaseMigrationMode);
            Logger.LogInformation(new EventId(2, nameof(MigrateAsync)), "Backup Mode       : {0}", Settings.DatabaseBackupMode );
            // For a missing catalog CurrentVersion keeps its earlier value; the condition below
            // never reads it, because it short-circuits on the missing catalog.
            if (DatabaseExists == true)
            {
                if (Settings.DatabaseBackupMode == DatabaseBackupMode.BackupOnStart)
                {
                    await BackupDatabase(cancellationToken);
                }
                await GetDatabaseVersionsAsync(cancellationToken);
            }
            // Because of short-circuiting, HasPendingMigrations opens a context only when the
            // catalog exists and has a version; if the gates refuse, they throw and the rest of
            // the run is skipped.
            if (DatabaseExists == false || string.IsNullOrEmpty(CurrentVersion) || await HasPendingMigrations(cancellationToken)) 
            {
                await CheckIfMigrationsCanRunAsync(cancellationToken);
                if (Settings.DatabaseBackupMode == DatabaseBackupMode.BackupBeforeMigration)
                {
                    await BackupDatabase(cancellationToken);
                }
                await ExecuteMigrationsAsync(cancellationToken);
                // Only when migrations ran, CreateOnMigrationAndRequest becomes CreateOnStart on
                // consent and CreateOnMigration becomes CreateOnStart unconditionally;
                // CreateOnMigration with an up-to-date catalog stays unchanged and creates no
                // login.
                if (Settings.DatabaseAccountCreationMode == DatabaseAccountCreationMode.CreateOnMigrationAndRequest)
                {
                    await CheckIfAccountCreationCanRunAsync(cancellationToken);
                }
                if (Settings.DatabaseAccountCreationMode == DatabaseAccountCreationMode.CreateOnMigration)
                {
                    Settings.DatabaseAccountCreationMode = DatabaseAccountCreationMode.CreateOnStart;
                }
            }
            // Prompts on every console start for this mode, whether or not migrations ran.
            if (Settings.DatabaseAccountCreationMode == DatabaseAccountCreationMode.CreateOnRequest)
            {
                await CheckIfAccountCreationCanRunAsync(cancellationToken);
            }
            // Covers CreateOnStart whether it was configured or set by a consent or promotion
            // above.
            if (Settings.DatabaseAccountCreationMode == DatabaseAccountCreationMode.CreateOnStart)
            {
                    await ExecuteAccountCreationAsync(cancellationToken); 
            }
            Logger.LogInformation(new EventId(3, nameof(MigrateAsync)), $"{MigrationTableName} Ensure service broker is enabled");
            // Runs at the end of every run that gets this far, whether or not migrations or
            // account creation took place.
            await SqlTools.RecreateServiceBrokerIfNotEnabledAsync(cancellationToken);
            Logger.LogInformation(new EventId(4, nameof(MigrateAsync)), $"{MigrationTableName} Migration sequence complete");
        }

        #endregion
    }
}
