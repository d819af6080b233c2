/*
 * Adds the database source to a builder; builder.Build() supplies its settings from the sources
 * added earlier, so those sources must come before this call.
 */
using Platform.Configuration.DatabaseConfiguration;

namespace Microsoft.Extensions.Configuration
{
  public static class DatabaseConfigurationExtensions
  {
    public static IConfigurationBuilder AddDatabaseConfiguration(this IConfigurationBuilder builder)
    {
      builder.Add(new DatabaseConfigurationSource(builder.Build()));
      return builder;
    }
  }
}
