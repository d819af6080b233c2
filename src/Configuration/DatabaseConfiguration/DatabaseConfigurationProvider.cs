/*
 * Loads configuration key/value pairs from a SQL query and reloads them when a query change
 * notification fires. The constructor reads its own settings from an existing IConfiguration. Once
 * the service locator is initialized, it resolves an IQueryChangeNotification, sets its broker,
 * queue and callback, and starts it. The callback runs Load and then OnReload, and Dispose stops
 * the notification. Failures are logged rather than thrown.
 */
using System;
using System.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Threading;
using Platform.EntityFramework.Implementation;
using Platform.Logging;
using Platform.Services;
using Platform.Sql.ChangeMonitor.Abstract;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Configuration.DatabaseConfiguration
{
  public class DatabaseConfigurationProvider : ConfigurationProvider, IDisposable
  {
    /// <summary>
    /// Parsed from Configuration:IsEnabled; when false, Load and StartListening return at once, so
    /// the provider contributes no keys.
    /// </summary>
    private readonly Boolean _IsEnabled;
    private readonly String _ConnectionString;
    private readonly String _SqlQueryString;
    private IConfiguration _Configuration;
    private IQueryChangeNotification _Notification;

    public DatabaseConfigurationProvider(IConfiguration configuration)
    {
      this._Configuration = configuration;

      // A missing key gives "false"; an unparsable value such as "yes" makes TryParse fail and is
      // also treated as disabled.
      if (!Boolean.TryParse(configuration.GetValue<String>("Configuration:IsEnabled", "false"), out this._IsEnabled))
        this._IsEnabled = false;

      this._ConnectionString = configuration.GetValue<String>("Configuration:ConnectionString", "Data Source=.;Initial Catalog=Configuration;Integrated Security=true");
      this._SqlQueryString = configuration.GetValue<String>("Configuration:Query", "SELECT Name, Value FROM ConfigurationSettings");

      // Notification setup waits for this callback because it needs ServiceLocator.Provider; if no
      // IQueryChangeNotification is registered, nothing is monitored and data changes only through
      // Load calls.
      ServiceLocator.RegisterOnInitialized(() =>
      {
        this._Notification = ServiceLocator.Provider.GetService<IQueryChangeNotification>();
        if(this._Notification == null)
          return;

        this._Notification.NotificationBroker = configuration.GetValue<String>("Configuration:ServiceBroker", "ChangeNotifications");
        this._Notification.NotificationQueue = configuration.GetValue<String>("Configuration:ServiceQueue", "ChangeMessages");
        // The message contents are ignored, so any notification triggers a full reload.
        this._Notification.Callback = (messages) => this.OnMonitorChanged();

        this.StartListening();
      });
    }

    ~DatabaseConfigurationProvider()
    {
      this.Dispose(false);
    }

    public void Dispose()
    {
      this.Dispose(true);

      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only an explicit Dispose stops listening; the finalizer path does nothing.
    /// </summary>
    protected virtual void Dispose(Boolean disposing)
    {
      if (disposing)
        this.StopListening();
    }

    private void StartListening()
    {
      try
      {
        if (!this._IsEnabled)
          return;

        this._Notification.StartAsync(this._ConnectionString, this._SqlQueryString, CancellationToken.None);
      }
      catch (Exception exception)
      {
        SimpleFileLogger.WriteLine(this._Configuration.GetSection("Logging"), "Monitor of Configuration Database Failed: {0}\r\n{1}", exception.Message, exception.ToString());
        this._Notification.StopAsync(CancellationToken.None);
      }
    }

    private void StopListening()
    {
      try
      {
        this._Notification.StopAsync(CancellationToken.None);
      }
      catch (Exception exception)
      {
        SimpleFileLogger.WriteLine(this._Configuration.GetSection("Logging"), "Monitor dispose of Configuration Database Failed: {0}\r\n{1}", exception.Message, exception.ToString());
      }
    }

    private void OnMonitorChanged()
    {
      try
      {
        // Load replaces Data first, so OnReload signals consumers only after the new values are in
        // place.
        this.Load();
        this.OnReload();
      }
      catch (Exception exception)
      {
        SimpleFileLogger.WriteLine(this._Configuration.GetSection("Logging"), "Reload of Configuration Database Failed: {0}\r\n{1}", exception.Message, exception.ToString());
      }
    }

    public override void Load()
    {
      if (!this._IsEnabled)
        return;

      // This dictionary is assigned to Data only after the whole read succeeds, so a failed query
      // leaves the previous Data unchanged.
      var newData = new Dictionary<String, String>();

      try
      {
        using (var connection = new SqlConnection(this._ConnectionString))
        using (var command = connection.CreateCommand())
        {
          if (connection.State == System.Data.ConnectionState.Closed)
            connection.Open();

          command.CommandText = this._SqlQueryString;
          // The query is abandoned after 20 seconds.
          command.CommandTimeout = 20;
          command.CommandType = System.Data.CommandType.Text;

          using (var reader = command.ExecuteReader())
          {
            while (reader.Read())
            {
              // Both columns are read as strings, and a repeated name overwrites the earlier
              // value: rows (A,1) and (A,2) give A=2.
              var name = reader.GetString(0);
              var value = reader.GetString(1);

              newData[name] = value;
            }
          }
        }

        this.Data = newData;
      }
      catch (Exception exception)
      {
        // Logged through the Logging section rather than thrown, so a database failure does not
        // stop configuration from being built.
        SimpleFileLogger.WriteLine(this._Configuration.GetSection("Logging"), "Load of Configuration Database Failed: {0}\r\n{1}", exception.Message, exception.ToString());
      }
    }
  }
}
