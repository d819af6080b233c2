// Debug.WriteLine is conditional on DEBUG; defined here so the output is kept in release builds.
#define DEBUG
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging.ConsoleLogger
{
    /// <summary>
    /// Batch logger provider writing one line per message to System.Diagnostics.Debug ("Logging:Debug").
    /// </summary>
    [ProviderAlias("Debug")]
    public class PlatformDebugLoggerProvider : PlatformBatchLoggerProvider<PlatformBatchLoggerOptions>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformDebugLoggerProvider"/> class.
        /// </summary>
        /// <param name="loggingSection">The "Logging" configuration section.</param>
        public PlatformDebugLoggerProvider(IConfigurationSection loggingSection) : base(loggingSection, "Debug")
        {
        }

        /// <inheritdoc />
        protected override Task WriteMessagesAsync(IReadOnlyList<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
        {
            foreach (PlatformBatchLoggerMessage message in messages)
                System.Diagnostics.Debug.WriteLine(FormatMessage(message));

            return Task.CompletedTask;
        }
    }
}
