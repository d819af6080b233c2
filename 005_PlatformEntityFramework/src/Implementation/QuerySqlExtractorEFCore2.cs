using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Expressions;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Implementation
{
    /// <summary>
    /// SQL extractor that takes the query model from the compiler's QueryModelGenerator. If
    /// _queryModelGenerator or _database is missing, the static initializers throw on first use.
    /// </summary>
    public class QuerySqlExtractorEFCore2 : IQuerySqlExtractor
    {
        private static readonly TypeInfo QueryCompilerTypeInfo = typeof(QueryCompiler).GetTypeInfo();
        private static readonly FieldInfo QueryCompilerField = typeof(EntityQueryProvider)
            .GetTypeInfo().DeclaredFields.First(x => x.Name == "_queryCompiler");
        private static readonly FieldInfo QueryModelGeneratorField = QueryCompilerTypeInfo.DeclaredFields.First(x => x.Name == "_queryModelGenerator");
        private static readonly FieldInfo DataBaseField = QueryCompilerTypeInfo.DeclaredFields.Single(x => x.Name == "_database");
        private static readonly PropertyInfo DatabaseDependenciesField = typeof(Database).GetTypeInfo().DeclaredProperties.Single(x => x.Name == "Dependencies");

        //This method is not perfect because IQueryable simply doesn't provide access to QueryContext, but it _is_ useful for testing. 
        //Warning: Relinq specific
        public string ToSql<TEntity>(IQueryable<TEntity> query) where TEntity : class
        {
            // There is no query type check here. A provider other than EntityQueryProvider makes
            // GetValue throw ArgumentException.
            var queryCompiler = (QueryCompiler)QueryCompilerField.GetValue(query.Provider);

            var _querymodelgeneratorpropertydepent 
                = new Func<QueryCompiler, QueryModelGenerator>(i => (QueryModelGenerator)QueryModelGeneratorField.GetValue(i));

            var ex = query.Expression;
            var p = _querymodelgeneratorpropertydepent(queryCompiler);
            var querymodel = p.ParseQuery(ex);
            var database = (IDatabase)DataBaseField.GetValue(queryCompiler);
            var visitor 
                = (RelationalQueryModelVisitor)((DatabaseDependencies)DatabaseDependenciesField.GetValue(database)).QueryCompilationContextFactory.Create(false).CreateQueryModelVisitor(); 
            // Fills visitor.Queries and must come before reading it. First then throws if nothing
            // was generated.
            visitor.CreateQueryExecutor<TEntity>(querymodel);
            var sql = visitor.Queries.First().ToString();

            // "FROM [Orders]" and "JOIN [Lines]" become "FROM [dbo].[Orders]" and "JOIN
            // [dbo].[Lines]".
            sql = Regex.Replace(sql, @"(FROM\s+)\[", @"$1[dbo].[");
            sql = Regex.Replace(sql, @"(JOIN\s+)\[", @"$1[dbo].[");

            return sql;
        }
    }

}
