/*
 * Two contracts for applying settings to an Entity Framework options builder, one untyped and one
 * bound to a context type.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Abstract
{
    public interface IConfigureDbContext
    {
        void Configure(DbContextOptionsBuilder builder);
    }

    public interface IConfigureDbContext<TContext> where TContext : DbContext
    {
        void Configure(DbContextOptionsBuilder<TContext> builder);
    }
}
