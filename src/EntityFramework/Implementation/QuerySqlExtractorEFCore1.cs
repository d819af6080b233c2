using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Expressions;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Remotion.Linq.Parsing.Structure;
using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Implementation
{
    /// <summary>
    /// SQL extractor that goes through the compiler's Remotion.Linq parser. If NodeTypeProvider,
    /// CreateQueryParser or _database is absent from QueryCompiler, the static initializers throw
    /// and type initialization fails.
    /// </summary>
    public class QuerySqlExtractorEFCore1 : IQuerySqlExtractor
    {
        private static readonly TypeInfo QueryCompilerTypeInfo = typeof(QueryCompiler).GetTypeInfo();
        private static readonly FieldInfo QueryCompilerField = typeof(EntityQueryProvider)
            .GetTypeInfo().DeclaredFields.First(x => x.Name == "_queryCompiler");
        private static readonly PropertyInfo NodeTypeProviderField
            = QueryCompilerTypeInfo.DeclaredProperties.Single(x => x.Name == "NodeTypeProvider");
        private static readonly MethodInfo CreateQueryParserMethod
            = QueryCompilerTypeInfo.DeclaredMethods.First(x => x.Name == "CreateQueryParser");
        private static readonly FieldInfo DataBaseField
            = QueryCompilerTypeInfo.DeclaredFields.Single(x => x.Name == "_database");
        private static readonly PropertyInfo DatabaseDependenciesField
            = typeof(Database).GetTypeInfo().DeclaredProperties.Single(x => x.Name == "Dependencies");

        //This method is not perfect because IQueryable simply doesn't provide access to QueryContext, but it _is_ useful for testing. 
        //Warning: Relinq specific
        public string ToSql<TEntity>(IQueryable<TEntity> query) where TEntity : class
        {
            // Rejects queries that do not come from a DbSet, before reflection reads the
            // provider's fields.
            if (!(query is EntityQueryable<TEntity>) && !(query is InternalDbSet<TEntity>))
            {
                throw new ArgumentException("Invalid query");
            }

            var queryCompiler = (IQueryCompiler)QueryCompilerField.GetValue(query.Provider);
            var database = (Database)DataBaseField.GetValue(queryCompiler);
            var nodeTypeProvider = (INodeTypeProvider)NodeTypeProviderField.GetValue(queryCompiler);
            // The parser is built by the compiler itself from its node type provider, so it
            // recognizes the same query operators the compiler does.
            var queryParser = (IQueryParser)CreateQueryParserMethod.Invoke(queryCompiler, new object[] { nodeTypeProvider });
            //don't use extension method!
            var queryModel = queryParser.GetParsedQuery(query.Expression);

            var compilerDependencies = (DatabaseDependencies)DatabaseDependenciesField.GetValue(database);
            var modelVisitor =
                (RelationalQueryModelVisitor)
               compilerDependencies.QueryCompilationContextFactory.Create(false).CreateQueryModelVisitor();
            // Fills modelVisitor.Queries and must run before the next line reads it.
            modelVisitor.CreateQueryExecutor<TEntity>(queryModel); //use tentity type if is interface (linq)

            // First throws when nothing was generated. Only the first statement is returned.
            var sql = modelVisitor.Queries.First().ToString();

            // Only names after FROM without a schema get the [dbo] prefix, e.g. "FROM [Orders]" becomes
            // "FROM [dbo].[Orders]"; a name that already has a schema keeps it. Names after JOIN stay as generated.
            sql = Regex.Replace(sql, @"(FROM\s+)\[(?=[^\]]*\](?!\.))", @"$1[dbo].[");

            return sql;
        }
    }
}
