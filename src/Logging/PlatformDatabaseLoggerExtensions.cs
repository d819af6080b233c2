using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Platform.Logging.DatabaseLogger;
using System;

namespace Platform.Logging
{
    /// <summary>
    /// Extensions for registering a PlatformDatabaseLogger.
    /// </summary>
    public static class PlatformDatabaseLoggerExtensions
    {
        /// <summary>
        /// Registers a PlatformDatabaseLogger provider.
        /// </summary>
        /// <param name="builder">The logging builder.</param>
        /// <param name="section">A configuration section for logging options.</param>
        public static ILoggingBuilder AddPlatformDatabaseLogger(this ILoggingBuilder builder, IConfigurationSection section)
        {
            // Provider construction reads the section and may throw; the failure is written to the
            // simple file log so one bad output never stops application startup.
            try
            {
                var provider = new PlatformDatabaseLoggerProvider(section);
                builder.AddProvider(provider);
            }
            catch (Exception e)
            {
                SimpleFileLogger.WriteLine("Failed to add Database Logger: {0}", e.Message);
            }

            // The builder is returned even after a failure, so chained registrations for other
            // outputs still run.
            return builder;
        }
    }
}
