using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging
{
    /// <summary>
    /// Extensions for ILogger.
    /// </summary>
    public static class ILoggerExtensions
    {
        /// <summary>
        /// Static event shared by every logger; each subscriber adds its own flush task to the
        /// event arguments, so one call reaches all subscribed batch providers.
        /// </summary>
        internal static event PlatformBatchLoggerFlushEventHandler FlushRequested;
        /// <summary>
        /// Signals that all pending logged messages must now be flushed.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task to await for the flush operation to complete.</returns>
        public static Task FlushAsync(this ILogger logger, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The arguments object collects the flush tasks from every subscriber, and each
            // subscriber reads the cancellation token from it.
            PlatformBatchLoggerFlushEventArgs e = new PlatformBatchLoggerFlushEventArgs(cancellationToken);

            // Handlers run synchronously here, so all flush tasks are in the list before it is
            // read below; the logger argument is not passed, so every subscribed provider is
            // flushed whatever logger this is called on.
            FlushRequested?.Invoke(null, e);

            // With no subscribers or no tasks added, an already completed task is returned instead
            // of waiting on an empty set.
            if (e.FlushTasks.Count > 0)
                return Task.WhenAll(e.FlushTasks);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes a log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="logLevel">The level to write the message at.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Log(this Microsoft.Extensions.Logging.ILogger logger, LogLevel level, string message, Exception ex = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The caller line number becomes the event id number and the member name its name, so
            // every entry carries where it was written from. The message is passed as a format
            // string with no arguments, so braces in it must be escaped as doubled braces.
            if (ex != null)
                logger.Log(level, new EventId(lineNumber, memberName), ex, message, null);
            else
                logger.Log(level, new EventId(lineNumber, memberName), message, null);
        }

        /// <summary>
        /// Writes a log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="logLevel">The level to write the message at.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Log(this Microsoft.Extensions.Logging.ILogger logger, ILoggerContext context, LogLevel level, string message, Exception ex = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // A null context leaves the message unchanged; an empty context adds no prefix either.
            if (context != null)
            {
                // Each pair becomes a "[key=value] " prefix, in the order the context enumerates,
                // ahead of the message. Example: Key "User" with value "a[1]" gives "[User=a[[1]]]
                // " before the text.
                StringBuilder sb = new StringBuilder();

                foreach (KeyValuePair<string, object> kvp in context)
                {
                    // Square brackets in a value are doubled so a value cannot close its own
                    // bracket and be read as a separate pair; a null value becomes an empty
                    // string. Keys are not escaped.
                    string valueText = kvp.Value?.ToString().Replace("[", "[[").Replace("]", "]]") ?? "";

                    sb.Append(string.Format("[{0}={1}] ", kvp.Key, valueText));
                }

                sb.Append(message);

                message = sb.ToString();
            }

            // Same call as the overload without context; only the prefixed message differs.
            if (ex != null)
                logger.Log(level, new EventId(lineNumber, memberName), ex, message, null);
            else
                logger.Log(level, new EventId(lineNumber, memberName), message, null);
        }

        /// <summary>
        /// Writes a Trace log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Trace(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The caller line and member are passed on explicitly; letting the inner call fill
            // them would record this helper's own location instead.
            Log(logger, LogLevel.Trace, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Trace log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Trace(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The exception is passed through, so the entry is logged with it attached.
            Log(logger, LogLevel.Trace, message, ex, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Trace log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Trace(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The context goes through the context overload, which adds the key/value prefix to
            // the message.
            Log(logger, context, LogLevel.Trace, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Trace log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Trace(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // Both the context prefix and the exception are kept.
            Log(logger, context, LogLevel.Trace, message, ex, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Debug log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Debug(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The caller line and member are passed on explicitly so the entry points at the
            // caller, not this helper.
            Log(logger, LogLevel.Debug, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Debug log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Debug(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            Log(logger, LogLevel.Debug, message, ex, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Debug log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Debug(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The context goes through the context overload, which adds the key/value prefix to
            // the message.
            Log(logger, context, LogLevel.Debug, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Debug log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Debug(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            Log(logger, context, LogLevel.Debug, message, ex, lineNumber, memberName);
        }

        /// <summary>
        /// Writes an Information log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Information(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The caller line and member are passed on explicitly so the entry points at the
            // caller, not this helper.
            Log(logger, LogLevel.Information, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes an Information log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Information(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            Log(logger, LogLevel.Information, message, ex, lineNumber, memberName);
        }

        /// <summary>
        /// Writes an Information log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Information(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The context goes through the context overload, which adds the key/value prefix to
            // the message.
            Log(logger, context, LogLevel.Information, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes an Information log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Information(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            Log(logger, context, LogLevel.Information, message, ex, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Warning log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Warning(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The caller line and member are passed on explicitly so the entry points at the
            // caller, not this helper.
            Log(logger, LogLevel.Warning, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Warning log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Warning(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            Log(logger, LogLevel.Warning, message, ex, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Warning log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Warning(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The context goes through the context overload, which adds the key/value prefix to
            // the message.
            Log(logger, context, LogLevel.Warning, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Warning log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Warning(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            Log(logger, context, LogLevel.Warning, message, ex, lineNumber, memberName);
        }

        /// <summary>
        /// Writes an Error log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Error(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The caller line and member are passed on explicitly so the entry points at the
            // caller, not this helper.
            Log(logger, LogLevel.Error, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes an Error log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Error(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            Log(logger, LogLevel.Error, message, ex, lineNumber, memberName);
        }

        /// <summary>
        /// Writes an Error log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Error(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The context goes through the context overload, which adds the key/value prefix to
            // the message.
            Log(logger, context, LogLevel.Error, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes an Error log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Error(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            Log(logger, context, LogLevel.Error, message, ex, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Critical log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Critical(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The caller line and member are passed on explicitly so the entry points at the
            // caller, not this helper.
            Log(logger, LogLevel.Critical, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Critical log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Critical(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            Log(logger, LogLevel.Critical, message, ex, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Critical log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Critical(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The context goes through the context overload, which adds the key/value prefix to
            // the message.
            Log(logger, context, LogLevel.Critical, message, null, lineNumber, memberName);
        }

        /// <summary>
        /// Writes a Critical log entry.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="ex">An optional exception object.</param>
        /// <param name="message">Message content with string formatting tokens.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        /// <param name="memberName">The member name for the method where we are writing the log.</param>
        public static void Critical(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            Log(logger, context, LogLevel.Critical, message, ex, lineNumber, memberName);
        }
    }
}
