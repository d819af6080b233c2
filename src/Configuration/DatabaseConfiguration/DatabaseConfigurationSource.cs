/*
 * Configuration source that creates a new DatabaseConfigurationProvider from its stored
 * IConfiguration each time Build runs.
 */
using Microsoft.Extensions.Configuration;

namespace Platform.Configuration.DatabaseConfiguration
{
  public class DatabaseConfigurationSource : IConfigurationSource
  {
    private readonly IConfiguration _Configuration;

    public DatabaseConfigurationSource(IConfiguration configuration)
    {
      this._Configuration = configuration;
    }

    /// <summary>
    /// The provider's settings come from the configuration captured at construction, not from
    /// builder.
    /// </summary>
    public IConfigurationProvider Build( IConfigurationBuilder builder )
    {
      return new DatabaseConfigurationProvider( this._Configuration );
    }
  }
}
