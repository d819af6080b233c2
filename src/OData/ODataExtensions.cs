/*
 * Registers every entity type of an Entity Framework Core model with an OData model builder. Types
 * with a table name, no schema value and a primary key also get an entity set named after the
 * table.
 */
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.OData.Edm;
using System.ComponentModel.DataAnnotations;

namespace Platform.OData
{
    public static class ODataExtensions
    {
        public static ODataModelBuilder AddDbContext(this ODataModelBuilder builder, DbContext context)
        {
            foreach(var type in context.Model.GetEntityTypes())
            {
                var entityType = builder.AddEntityType(type.ClrType);
                // A missing table-name annotation or a null value gives no table name.
                var tableName = type.FindAnnotation("Relational:TableName")?.Value?.ToString();
                // A type whose schema annotation holds a value gets no entity set, though its
                // entity type stays registered.
                if (tableName != null && type.FindAnnotation("Relational:Schema")?.Value == null)
                {
                    var primaryKey = type.FindPrimaryKey();
                    if (primaryKey != null)
                    {
                        var set = builder.AddEntitySet(tableName, entityType);
                        // Each key property is added in turn, so a composite key gives a
                        // multi-part OData key.
                        foreach (var key in primaryKey.Properties)
                            set.EntityType.HasKey(key.PropertyInfo);
                    }
                }
            }
            // Returns the same builder so calls can be chained.
            return builder;
        }
    }
}
