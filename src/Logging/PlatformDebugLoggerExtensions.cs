using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.ConsoleLogger;
using System;

namespace Platform.Logging
{
    /// <summary>
    /// Extensions for registering a PlatformDebugLogger.
    /// </summary>
    public static class PlatformDebugLoggerExtensions
    {
        /// <summary>
        /// Registers a PlatformDebugLogger provider.
        /// </summary>
        /// <param name="builder">The logging builder.</param>
        /// <param name="section">A configuration section for logging options.</param>
        public static ILoggingBuilder AddPlatformDebugLogger(this ILoggingBuilder builder, IConfigurationSection section)
        {
            // Provider construction reads the section and may throw; the failure is written to the
            // simple file log so one bad output never stops application startup.
            try
            {
                var provider = new PlatformDebugLoggerProvider(section);
                builder.AddProvider(provider);
            }
            catch (Exception e)
            {
                SimpleFileLogger.WriteLine("Failed to add Platform Debug Logger: {0}", e.Message);
            }

            // The builder is returned even after a failure, so chained registrations for other
            // outputs still run.
            return builder;
        }
    }
}
