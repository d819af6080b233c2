/*
 * Declares a non-generic contract for applying settings to an Entity Framework Core options
 * builder.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Abstract
{
    public interface IDatabaseContextConfigure
    {
        void Configure(DbContextOptionsBuilder builder);
    }
}
