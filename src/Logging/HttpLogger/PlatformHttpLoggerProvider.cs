using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging.HttpLogger
{
    /// <summary>
    /// Options of the http logger ("Logging:Http").
    /// </summary>
    public class PlatformHttpLoggerOptions : PlatformBatchLoggerOptions
    {
        /// <summary>
        /// Gets or sets the url each batch is posted to.
        /// </summary>
        public string Url { get; set; } = null;
    }

    /// <summary>
    /// Batch logger provider posting each batch as a JSON array to Url.
    /// </summary>
    [ProviderAlias("Http")]
    public class PlatformHttpLoggerProvider : PlatformBatchLoggerProvider<PlatformHttpLoggerOptions>
    {
        private readonly HttpClient _Client = new HttpClient();

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformHttpLoggerProvider"/> class.
        /// </summary>
        /// <param name="loggingSection">The "Logging" configuration section.</param>
        public PlatformHttpLoggerProvider(IConfigurationSection loggingSection) : base(loggingSection, "Http")
        {
        }

        /// <inheritdoc />
        protected override async Task WriteMessagesAsync(IReadOnlyList<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
        {
            string json = JsonSerializer.Serialize(messages.Select(m => new
            {
                m.Timestamp,
                LogLevel = m.LogLevel.ToString(),
                m.Category,
                EventId = m.EventId.Id,
                EventName = m.EventId.Name,
                m.ThreadId,
                m.Message,
                Exception = m.Exception?.ToString()
            }));

            using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _Client.PostAsync(ProviderOptions.Url, content, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                _Client.Dispose();
        }
    }
}
