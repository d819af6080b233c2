using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging.ConsoleLogger
{
    /// <summary>
    /// Batch logger provider writing one line per message to the standard output ("Logging:Console").
    /// </summary>
    [ProviderAlias("Console")]
    public class PlatformConsoleLoggerProvider : PlatformBatchLoggerProvider<PlatformBatchLoggerOptions>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformConsoleLoggerProvider"/> class.
        /// </summary>
        /// <param name="loggingSection">The "Logging" configuration section.</param>
        public PlatformConsoleLoggerProvider(IConfigurationSection loggingSection) : base(loggingSection, "Console")
        {
        }

        /// <inheritdoc />
        protected override Task WriteMessagesAsync(IReadOnlyList<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
        {
            StringBuilder sb = new StringBuilder();
            foreach (PlatformBatchLoggerMessage message in messages)
                sb.AppendLine(FormatMessage(message));

            Console.Out.Write(sb.ToString());
            Console.Out.Flush();
            return Task.CompletedTask;
        }
    }
}
