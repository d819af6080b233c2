/*
 * Lets a caller fill in EF Core options for a context, through either the generic or the untyped
 * options builder.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Abstract
{
    public interface IDatabaseContextConfigure<TContext>
        where TContext : DbContext
    {
        void Configure(DbContextOptionsBuilder<TContext> builder);
        void Configure(DbContextOptionsBuilder builder);
    }
}
