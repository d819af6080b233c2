/*
 * Enumerations that name the choices for when the database is backed up, when migrations run, and
 * when a database account is created.
 */
namespace Platform.EntityFramework.Enums
{
    public enum DatabaseBackupMode
    {
        NoBackup,
        BackupBeforeMigration,
        BackupOnStart,
    }

    public enum DatabaseMigrationMode
    {
        MigrateOnRequest,
        MigrateOnStart,
        MigrateNever,
    }

    public enum DatabaseAccountCreationMode
    {
        CreateOnRequest,
        CreateOnMigration,
        CreateOnMigrationAndRequest,
        CreateOnStart,
        CreateNever,
    }
}
