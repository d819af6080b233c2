/*
 * Contract for running a database migration, either blocking or as a cancellable task.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Abstract
{
    public interface IDatabaseMigration
    {
        void Migrate();
        Task MigrateAsync(CancellationToken cancellationToken = default);
    }
}
