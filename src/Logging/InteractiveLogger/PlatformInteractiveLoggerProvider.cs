/*
 * Writes each batch to the console one line per message, setting the foreground colour from the
 * message's level and restoring the earlier colour afterwards. A static lock shared by every
 * instance of this provider keeps one batch's colour changes and writes from interleaving with
 * another's.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging.InteractiveLogger
{
    /// <summary>
    /// Batch logger provider writing the console line coloured by level, for a person watching an
    /// interactive run ("Logging:Interactive").
    /// </summary>
    [ProviderAlias("Interactive")]
    public class PlatformInteractiveLoggerProvider : PlatformBatchLoggerProvider<PlatformBatchLoggerOptions>
    {
        /// <summary>
        /// Static, so every instance of this provider serializes its console output on the same
        /// lock.
        /// </summary>
        private static readonly object _ConsoleLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformInteractiveLoggerProvider"/> class.
        /// </summary>
        /// <param name="loggingSection">The "Logging" configuration section.</param>
        public PlatformInteractiveLoggerProvider(IConfigurationSection loggingSection) : base(loggingSection, "Interactive")
        {
        }

        /// <inheritdoc />
        protected override Task WriteMessagesAsync(IReadOnlyList<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
        {
            lock (_ConsoleLock)
            {
                foreach (PlatformBatchLoggerMessage message in messages)
                {
                    // The colour is restored in finally, so a throwing write does not leave the
                    // console in the level's colour.
                    ConsoleColor previous = Console.ForegroundColor;
                    Console.ForegroundColor = GetColor(message.LogLevel);
                    try
                    {
                        Console.Out.WriteLine(FormatMessage(message));
                        Console.Out.Flush();
                    }
                    finally
                    {
                        Console.ForegroundColor = previous;
                    }
                }
            }

            // All writing is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        private static ConsoleColor GetColor(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Trace: return ConsoleColor.DarkGray;
                case LogLevel.Debug: return ConsoleColor.Gray;
                case LogLevel.Information: return ConsoleColor.Green;
                case LogLevel.Warning: return ConsoleColor.Yellow;
                case LogLevel.Error: return ConsoleColor.Red;
                // Critical, None and any other value not listed above are shown in magenta.
                default: return ConsoleColor.Magenta;
            }
        }
    }
}
