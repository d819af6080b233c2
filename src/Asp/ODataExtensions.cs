/*
 * Builds an OData model from an Entity Framework Core model. AddDbContext passes every entity type
 * to the IEntityType overload of AddDbSet. The DbContext overload adds every entity type, but adds
 * an entity set only where the table name equals tableName.
 */
using Microsoft.AspNet.OData.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Platform.Asp
{
    public static class ODataExtensions
    {
        public static ODataModelBuilder AddDbSet(this ODataModelBuilder builder, DbContext context,string tableName)
        {
            foreach (var entitytype in context.Model.GetEntityTypes())
            {
                builder.AddEntityType(entitytype.ClrType);

                var annotation = entitytype.FindAnnotation("Relational:TableName");
                var name = annotation?.Value?.ToString();
                // An entity type with no table name is skipped.
                if (name==null)
                    continue;
                // The string comparison is ordinal and case-sensitive.
                if (name==tableName)
                    AddDbSet(builder, entitytype);
            }
            return builder;
        }


        /// <summary>
        /// An entity set, named after the table, is added only when there is a table name, no
        /// schema annotation value and a primary key. Each key property gets its own HasKey call,
        /// so a composite key adds several.
        /// </summary>
        public static ODataModelBuilder AddDbSet(this ODataModelBuilder builder, IEntityType entitytype)
        {
            var entityTypeConfiguration = builder.AddEntityType(entitytype.ClrType);
            var annotation = entitytype.FindAnnotation("Relational:TableName");
            var name = annotation?.Value?.ToString();
            if (name==null)
                return builder;
            var schema = entitytype.FindAnnotation("Relational:Schema");
            if (schema?.Value!=null)
                return builder;

            var pk =entitytype.FindPrimaryKey();
            if (pk==null)
                return builder;

            var entitySet = builder.AddEntitySet(name, entityTypeConfiguration);
            foreach (var k in pk.Properties)
            {
                entitySet.EntityType.HasKey(k.PropertyInfo);
            }
            return builder;

        }




        public static ODataModelBuilder AddDbContext(this ODataModelBuilder builder, DbContext context)
        {            
            foreach (var entitytype in context.Model.GetEntityTypes())
            {
                builder.AddDbSet(entitytype);
            }
            return builder;
        }
    }
}
