using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging.FileLogger
{
    /// <summary>
    /// Options of the file logger ("Logging:File").
    /// </summary>
    public class PlatformFileLoggerOptions : PlatformBatchLoggerOptions
    {
        /// <summary>
        /// Gets or sets the file name (without date and extension) of the daily log files.
        /// </summary>
        public string Filename { get; set; } = null;
    }

    /// <summary>
    /// Batch logger provider appending to one file a day, "&lt;Filename&gt;_yyyyMMdd.log" under Path.
    /// </summary>
    [ProviderAlias("File")]
    public class PlatformFileLoggerProvider : PlatformBatchLoggerProvider<PlatformFileLoggerOptions>
    {
        private DateTime _RetentionDate = DateTime.MinValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformFileLoggerProvider"/> class.
        /// </summary>
        /// <param name="loggingSection">The "Logging" configuration section.</param>
        public PlatformFileLoggerProvider(IConfigurationSection loggingSection) : base(loggingSection, "File")
        {
        }

        /// <inheritdoc />
        protected override async Task WriteMessagesAsync(IReadOnlyList<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
        {
            string path = ProviderOptions.Path ?? LoggingOptions.Path ?? @"c:\logging";
            string filename = ProviderOptions.Filename ?? "log";
            Directory.CreateDirectory(path);

            // Each message goes to the file of its own day.
            foreach (IGrouping<DateTime, PlatformBatchLoggerMessage> day in messages.GroupBy(m => m.Timestamp.Date))
            {
                StringBuilder sb = new StringBuilder();
                foreach (PlatformBatchLoggerMessage message in day)
                    sb.AppendLine(FormatMessage(message));

                string file = Path.Combine(path, filename + "_" + day.Key.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                await File.AppendAllTextAsync(file, sb.ToString(), cancellationToken);
            }

            // Older files of this name are deleted once a day.
            int retention = ProviderOptions.RetentionInDays ?? LoggingOptions.RetentionInDays ?? 0;
            if (retention > 0 && _RetentionDate != DateTime.Today)
            {
                _RetentionDate = DateTime.Today;
                DateTime oldest = DateTime.Today.AddDays(-retention);
                foreach (string file in Directory.GetFiles(path, filename + "_*.log"))
                {
                    string date = Path.GetFileNameWithoutExtension(file).Substring(filename.Length + 1);
                    if (DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fileDate) && fileDate < oldest)
                        File.Delete(file);
                }
            }
        }
    }
}
