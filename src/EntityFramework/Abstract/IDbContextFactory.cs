/*
 * Contract for producing context instances and exposing the connection string they use.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Abstract
{
    public interface IDbContextFactory<T> where T : DbContext
    {
        string ConnectionString { get; }

        T CreateContext();
    }
}
