/*
 * Contract for turning an EF query of class entities into its SQL text.
 */
using System.Linq;

namespace Platform.EntityFramework.Abstract
{
    public interface IQuerySqlExtractor
    {
        string ToSql<TEntity>(IQueryable<TEntity> query) where TEntity : class;
    }
}
