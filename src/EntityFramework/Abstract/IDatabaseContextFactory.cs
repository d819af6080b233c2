/*
 * Contract that gives a connection string and creates instances of a given EF Core context type.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Abstract
{
    public interface IDatabaseContextFactory<T> where T : DbContext
    {
        string ConnectionString { get; }
        T CreateContext();
    }
}
