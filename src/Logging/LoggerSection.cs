using Microsoft.Extensions.Logging;
using System;
using System.Runtime.CompilerServices;

namespace Platform.Logging
{
    /// <summary>
    /// Platform logger section handler.
    /// </summary>
    public class LoggerSection : IDisposable
    {
        /// <summary>
        /// A new identifier per section lets the enter and leave entries of one section be matched
        /// in the log.
        /// </summary>
        private Guid Id;
        private string Name;
        private ILogger Logger;
        private LogLevel Level;
        private ILoggerContext Context;
        private string CallerName;
        private int LineNumber;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggerSection"/> class.
        /// </summary>
        /// <param name="logger">The logger instance to use for the logging operation.</param>
        /// <param name="level">The level to write the message at.</param>
        /// <param name="name">The name of the section.</param>
        /// <param name="context">A dictionary instance with information context values.</param>
        /// <param name="callerName">The calling member name.</param>
        /// <param name="lineNumber">The line number from where we are writing the log.</param>
        public LoggerSection(ILogger logger, LogLevel level, string name, ILoggerContext context = null, [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            Id = Guid.NewGuid();
            Logger = logger;
            Level = level;
            Name = name;
            Context = context;
            CallerName = callerName;
            LineNumber = lineNumber;

            Context = context;

            // The context is copied so the marker key is not added to the caller's context. The
            // key holds the section name and the value the identifier, written with the caller's
            // line and member.
            Logger.Log(new LoggerContext(Context) { ["ENTER:" + Name] = Id }, level, "Enter Section", null, LineNumber, CallerName);
        }

        /// <summary>
        /// Called when the section is completed.
        /// </summary>
        public void Dispose()
        {
            // The leave entry reuses the level, line and member captured at construction, so both
            // entries point at where the section was opened.
            Logger.Log(new LoggerContext(Context) { ["LEAVE:" + Name] = Id }, Level, "Leave Section", null, LineNumber, CallerName);
        }
    }
}
