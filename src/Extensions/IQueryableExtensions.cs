/*
 * Loads an Entity Framework query asynchronously into a HashSet, so duplicate results collapse
 * under the element type's default equality comparer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Threading;

namespace Platform.Extensions
{
    public static class IQueryableExtensions
    {
        public static async Task<HashSet<TEntity>> ToHashSetAsync<TEntity>(this IQueryable<TEntity> source,
            CancellationToken cancellationToken = default)
        {
            var result = new HashSet<TEntity>();
            // Each streamed row is added as it arrives; Add skips duplicates, and cancellation
            // stops the enumeration part way.
            await source.ForEachAsync(e => result.Add(e), cancellationToken);
            return result;
        }
    }
}
