using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Implementation
{
    /// <summary>
    /// SQL extractor that takes the SQL from EF's ToQueryString(). If _queryCompiler is
    /// missing, the static initializer throws on first use.
    /// </summary>
    public class QuerySqlExtractorEFCore2 : IQuerySqlExtractor
    {
        private static readonly FieldInfo QueryCompilerField = typeof(EntityQueryProvider)
            .GetTypeInfo().DeclaredFields.First(x => x.Name == "_queryCompiler");

        //This method is not perfect because IQueryable simply doesn't provide access to QueryContext, but it _is_ useful for testing. 
        public string ToSql<TEntity>(IQueryable<TEntity> query) where TEntity : class
        {
            // There is no query type check here. A provider other than EntityQueryProvider makes
            // GetValue throw ArgumentException.
            var queryCompiler = (QueryCompiler)QueryCompilerField.GetValue(query.Provider);

            var sql = query.ToQueryString();

            // "FROM [Orders]" and "JOIN [Lines]" become "FROM [dbo].[Orders]" and "JOIN
            // [dbo].[Lines]"; a name that already has a schema keeps it.
            sql = Regex.Replace(sql, @"(FROM\s+)\[(?=[^\]]*\](?!\.))", @"$1[dbo].[");
            sql = Regex.Replace(sql, @"(JOIN\s+)\[(?=[^\]]*\](?!\.))", @"$1[dbo].[");

            return sql;
        }
    }

}
