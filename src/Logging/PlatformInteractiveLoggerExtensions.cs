using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.InteractiveLogger;
using System;

namespace Platform.Logging
{
    /// <summary>
    /// Extensions for registering a PlatformInteractiveLogger.
    /// </summary>
    public static class PlatformInteractiveLoggerExtensions
    {
        /// <summary>
        /// Registers a PlatformInteractiveLogger provider.
        /// </summary>
        /// <param name="builder">The logging builder.</param>
        /// <param name="section">A configuration section for logging options.</param>
        public static ILoggingBuilder AddPlatformInteractiveLogger(this ILoggingBuilder builder, IConfigurationSection section)
        {
            // Provider construction reads the section and may throw; the failure is written to the
            // simple file log so one bad output never stops application startup.
            try
            {
                var provider = new PlatformInteractiveLoggerProvider(section);
                builder.AddProvider(provider);
            }
            catch (Exception e)
            {
                SimpleFileLogger.WriteLine("Failed to add Platform Interactive Logger: {0}", e.Message);
            }

            // The builder is returned even after a failure, so chained registrations for other
            // outputs still run.
            return builder;
        }
    }
}
