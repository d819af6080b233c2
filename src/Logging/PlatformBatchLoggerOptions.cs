using System;

namespace Platform.Logging
{
    /// <summary>
    /// Base options for an event logger that uses the Platform event engine.
    /// </summary>
    public class PlatformBatchLoggerOptions
    {
        /// <summary>
        /// Gets or sets the size of the batch (in number of log messages) that will be written to the
        /// logger destination at a time.
        /// </summary>
        /// <value>
        /// The batch size, or <c>null</c> for the default batch size.
        /// </value>
        public int? BatchSize { get; set; } = null;

        /// <summary>
        /// Gets or sets the size of the queue on the background thread that writes log entries.
        /// </summary>
        /// <value>
        /// The queue size in entries, or <c>null</c> for the default queue size.
        /// </value>
        public int? BackgroundQueueSize { get; set; } = null;

        /// <summary>
        /// Gets or sets how often the background worker wakes up to write log entries.
        /// </summary>
        /// <value>
        /// The flush period, or <c>null</c> for the default flush period.
        /// </value>
        public TimeSpan? FlushPeriod { get; set; } = null;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="PlatformBatchLoggerOptions" /> is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if enabled; otherwise, <c>false</c>.
        /// </value>
        public bool? IsEnabled { get; set; } = null;

        /// <summary>
        /// Gets or sets the path where log files are written.
        /// </summary>
        /// <value>
        /// The log path, or <c>null</c> for the default.
        /// </value>
        public string Path { get; set; } = null;

        /// <summary>
        /// Gets or sets the number of days to retain log files.
        /// </summary>
        /// <value>
        /// The retention, or <c>null</c> to use the default.
        /// </value>
        public int? RetentionInDays { get; set; } = null;
    }
}
