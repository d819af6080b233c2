using System;

using Microsoft.Extensions.Logging;

namespace Platform.Logging
{
    /// <summary>
    /// An implementation of a batch logger.
    /// </summary>
    /// <seealso cref="ILogger" />
    public class PlatformBatchLogger<TLoggerOptions> : ILogger where TLoggerOptions : PlatformBatchLoggerOptions, new()
    {
        private readonly PlatformBatchLoggerProvider<TLoggerOptions> _Provider;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformBatchLogger{TLoggerOptions}"/> class.
        /// </summary>
        /// <param name="loggerProvider">The logger provider.</param>
        /// <param name="categoryName">The name of the category.</param>
        public PlatformBatchLogger(PlatformBatchLoggerProvider<TLoggerOptions> loggerProvider, string categoryName)
        {
            _Provider = loggerProvider;
            Category = categoryName;
            Filter = loggerProvider.GetFilter(categoryName);
        }

        /// <summary>
        /// Begins a logical operation scope.
        /// </summary>
        /// <param name="state">The identifier for the scope.</param>
        /// <returns>A disposable object that ends the logical operation scope on dispose.</returns>
        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        /// <summary>
        /// Gets the name of the log category.
        /// </summary>
        /// <value>
        /// The name of the category.
        /// </value>
        public string Category { get; set; }

        /// <summary>
        /// Gets a filtering function used to determine whether a log should occur.
        /// </summary>
        /// <value>
        /// A filtering function.
        /// </value>
        public Func<string, LogLevel, bool> Filter { get; set; }

        /// <summary>
        /// Checks if the given log level is enabled.
        /// </summary>
        /// <param name="logLevel">The log level.</param>
        /// <returns>
        ///   <c>true</c> if [is enabled] [the specified log level]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsEnabled(LogLevel logLevel)
        {
            // Provider options override the shared logging options, and if neither sets the flag,
            // logging stays off.
            if (!(_Provider.ProviderOptions.IsEnabled ?? _Provider.LoggingOptions.IsEnabled ?? false))
                return false;

            if (logLevel == LogLevel.None)
                return false;

            // Without a filter nothing is logged, since a level alone cannot decide.
            if (this.Filter == null)
                return false;

            return this.Filter(Category, logLevel);
        }

        /// <summary>
        /// Writes a log entry.
        /// </summary>
        /// <param name="logLevel">The level of the event.</param>
        /// <param name="eventId">The identifier of the event.</param>
        /// <param name="state">The state of the event.</param>
        /// <param name="exception">The exception that caused the lot event.</param>
        /// <param name="formatter">A function to create the log message.</param>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Entries are stamped when logged, not when the background writer stores them.
            Log(DateTimeOffset.Now, logLevel, eventId, state, exception, formatter);
        }

        /// <summary>
        /// Writes a log entry.
        /// </summary>
        /// <param name="timestamp">The timestamp of the event.</param>
        /// <param name="logLevel">The level of the event.</param>
        /// <param name="eventId">The identifier of the event.</param>
        /// <param name="state">The state of the event.</param>
        /// <param name="exception">The exception that caused the lot event.</param>
        /// <param name="formatter">A function to create the log message.</param>
        public void Log<TState>(DateTimeOffset timestamp, LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Disabled entries return before the message is formatted, so the formatter cost is
            // skipped.
            if (!this.IsEnabled(logLevel))
                return;

            // The thread id is taken here, on the logging thread, because writing happens later in
            // the background.
            PlatformBatchLoggerMessage message = new PlatformBatchLoggerMessage()
            {
                Timestamp = timestamp.LocalDateTime,
                ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId,
                Category = this.Category,
                LogLevel = logLevel,
                EventId = eventId,
                Exception = exception,
                Message = formatter(state, exception)
            };

            // The provider queues the message; writing happens later, so the entry may not be
            // stored when this returns.
            _Provider.AddMessage(message);
        }
    }

    /// <summary>
    /// Log flush event arguments.
    /// </summary>
    public class PlatformBatchLoggerFlushEventArgs
    {
        /// <summary>
        /// Gets the cancellation token.
        /// </summary>
        public System.Threading.CancellationToken CancellationToken { get; private set; }

        /// <summary>
        /// Gets the flush tasks.
        /// </summary>
        public System.Collections.Generic.List<System.Threading.Tasks.Task> FlushTasks { get; set; } = new System.Collections.Generic.List<System.Threading.Tasks.Task>();

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformBatchLoggerFlushEventArgs"/> class.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public PlatformBatchLoggerFlushEventArgs(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            CancellationToken = cancellationToken;
        }

    }
}
