using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.HttpLogger;
using System;

namespace Platform.Logging
{
    /// <summary>
    /// Extensions for registering a PlatformHttpLogger.
    /// </summary>
    public static class PlatformHttpLoggerExtensions
    {
        /// <summary>
        /// Registers a PlatformHttpLogger provider.
        /// </summary>
        /// <param name="builder">The logging builder.</param>
        /// <param name="section">A configuration section for logging options.</param>
        public static ILoggingBuilder AddPlatformHttpLogger(this ILoggingBuilder builder, IConfigurationSection section)
        {
            // Provider construction reads the section and may throw; the failure is written to the
            // simple file log so one bad output never stops application startup.
            try
            {
                var provider = new PlatformHttpLoggerProvider(section);
                builder.AddProvider(provider);
            }
            catch (Exception e)
            {
                SimpleFileLogger.WriteLine("Failed to add Platform Http Logger: {0}", e.Message);
            }

            // The builder is returned even after a failure, so chained registrations for other
            // outputs still run.
            return builder;
        }
    }
}
