using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging
{
    /// <summary>
    /// Base of the batch logger providers: queues messages and writes them in batches on a
    /// background worker.
    /// </summary>
    /// <typeparam name="TLoggerOptions">The provider options type.</typeparam>
    /// <seealso cref="ILoggerProvider" />
    public abstract class PlatformBatchLoggerProvider<TLoggerOptions> : ILoggerProvider where TLoggerOptions : PlatformBatchLoggerOptions, new()
    {
        /// <summary>Batch size used when no option sets it.</summary>
        public const int DefaultBatchSize = 100;
        /// <summary>Queue size used when no option sets it.</summary>
        public const int DefaultBackgroundQueueSize = 1000;
        /// <summary>Flush period used when no option sets it.</summary>
        public static readonly TimeSpan DefaultFlushPeriod = TimeSpan.FromSeconds(1);

        private readonly BlockingCollection<PlatformBatchLoggerMessage> _Queue;
        private readonly SemaphoreSlim _Wake = new SemaphoreSlim(0);
        private readonly List<KeyValuePair<long, TaskCompletionSource<bool>>> _FlushWaiters = new List<KeyValuePair<long, TaskCompletionSource<bool>>>();
        private readonly Dictionary<string, LogLevel> _Rules = new Dictionary<string, LogLevel>(StringComparer.OrdinalIgnoreCase);
        private readonly Task _Worker;
        private long _Queued;
        private long _Processed;
        private volatile bool _Stopping;
        private bool _Disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformBatchLoggerProvider{TLoggerOptions}"/> class.
        /// </summary>
        /// <param name="loggingSection">The "Logging" configuration section.</param>
        /// <param name="kind">The provider key under the logging section (e.g. "File").</param>
        protected PlatformBatchLoggerProvider(IConfigurationSection loggingSection, string kind)
        {
            LoggingSection = loggingSection;
            LoggingOptions = loggingSection.Get<PlatformBatchLoggerOptions>() ?? new PlatformBatchLoggerOptions();
            ProviderOptions = loggingSection.GetSection(kind).Get<TLoggerOptions>() ?? new TLoggerOptions();

            // Level rules of the shared section, overridden by those of the provider's own section.
            foreach (IConfigurationSection rule in loggingSection.GetSection("LogLevel").GetChildren()
                .Concat(loggingSection.GetSection(kind).GetSection("LogLevel").GetChildren()))
            {
                if (Enum.TryParse(rule.Value, true, out LogLevel level))
                    _Rules[rule.Key] = level;
            }

            BatchSize = Math.Max(1, ProviderOptions.BatchSize ?? LoggingOptions.BatchSize ?? DefaultBatchSize);
            FlushPeriod = ProviderOptions.FlushPeriod ?? LoggingOptions.FlushPeriod ?? DefaultFlushPeriod;
            _Queue = new BlockingCollection<PlatformBatchLoggerMessage>(new ConcurrentQueue<PlatformBatchLoggerMessage>(),
                Math.Max(1, ProviderOptions.BackgroundQueueSize ?? LoggingOptions.BackgroundQueueSize ?? DefaultBackgroundQueueSize));

            _Worker = Task.Run(ProcessQueueAsync);
            ILoggerExtensions.FlushRequested += OnFlushRequested;
        }

        /// <summary>
        /// Gets the "Logging" configuration section.
        /// </summary>
        public IConfigurationSection LoggingSection { get; }

        /// <summary>
        /// Gets the shared options, bound from the "Logging" section.
        /// </summary>
        public PlatformBatchLoggerOptions LoggingOptions { get; }

        /// <summary>
        /// Gets the provider options, bound from the "Logging:&lt;Kind&gt;" section.
        /// </summary>
        public TLoggerOptions ProviderOptions { get; }

        /// <summary>
        /// Gets the number of messages written to the output at a time.
        /// </summary>
        public int BatchSize { get; }

        /// <summary>
        /// Gets how often the background worker wakes up to write queued messages.
        /// </summary>
        public TimeSpan FlushPeriod { get; }

        /// <summary>
        /// Gets the filter for a category from the LogLevel rules: the longest matching category
        /// prefix wins, then "Default", then Information.
        /// </summary>
        /// <param name="category">The category name.</param>
        /// <returns>The filter function.</returns>
        public Func<string, LogLevel, bool> GetFilter(string category)
        {
            LogLevel minimum = LogLevel.Information;
            int matched = -1;

            foreach (KeyValuePair<string, LogLevel> rule in _Rules)
            {
                if (string.Equals(rule.Key, "Default", StringComparison.OrdinalIgnoreCase))
                {
                    if (matched < 0) { minimum = rule.Value; matched = 0; }
                }
                else if (category != null && rule.Key.Length > matched
                    && (string.Equals(category, rule.Key, StringComparison.OrdinalIgnoreCase)
                        || category.StartsWith(rule.Key + ".", StringComparison.OrdinalIgnoreCase)))
                {
                    minimum = rule.Value;
                    matched = rule.Key.Length;
                }
            }

            return (cat, level) => level >= minimum;
        }

        /// <summary>
        /// Queues a message for the background writer; when the queue is full the message is dropped.
        /// </summary>
        /// <param name="message">The message.</param>
        public void AddMessage(PlatformBatchLoggerMessage message)
        {
            if (_Stopping)
                return;

            try
            {
                if (_Queue.TryAdd(message))
                    Interlocked.Increment(ref _Queued);
            }
            catch (InvalidOperationException)
            {
                // The queue was completed by Dispose.
            }
        }

        /// <summary>
        /// Creates a logger for a category.
        /// </summary>
        /// <param name="categoryName">The category name.</param>
        /// <returns>The logger.</returns>
        public ILogger CreateLogger(string categoryName)
        {
            return new PlatformBatchLogger<TLoggerOptions>(this, categoryName);
        }

        /// <summary>
        /// Writes one batch to the output.
        /// </summary>
        /// <param name="messages">The messages, in the order logged.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        protected abstract Task WriteMessagesAsync(IReadOnlyList<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken);

        /// <summary>
        /// Formats a message as one line: time, level, category, event id, message, exception.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>The text.</returns>
        protected virtual string FormatMessage(PlatformBatchLoggerMessage message)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(message.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            sb.Append(" [").Append(message.LogLevel).Append("] ");
            sb.Append(message.Category);
            sb.Append(" (").Append(message.EventId.Id);
            if (!string.IsNullOrEmpty(message.EventId.Name))
                sb.Append(':').Append(message.EventId.Name);
            sb.Append(") ").Append(message.Message);
            if (message.Exception != null)
                sb.Append(Environment.NewLine).Append(message.Exception);
            return sb.ToString();
        }

        private void OnFlushRequested(object sender, PlatformBatchLoggerFlushEventArgs e)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_FlushWaiters)
            {
                long target = Interlocked.Read(ref _Queued);
                if (Interlocked.Read(ref _Processed) >= target)
                    return;
                _FlushWaiters.Add(new KeyValuePair<long, TaskCompletionSource<bool>>(target, tcs));
            }

            if (e.CancellationToken.CanBeCanceled)
                e.CancellationToken.Register(() => tcs.TrySetCanceled(e.CancellationToken));

            e.FlushTasks.Add(tcs.Task);
            _Wake.Release();
        }

        private async Task ProcessQueueAsync()
        {
            List<PlatformBatchLoggerMessage> batch = new List<PlatformBatchLoggerMessage>(BatchSize);

            while (true)
            {
                // The worker sleeps until the flush period ends, a flush is requested or Dispose is called.
                await _Wake.WaitAsync(FlushPeriod);

                // Everything queued when the worker wakes is written, one batch at a time.
                while (_Queue.TryTake(out PlatformBatchLoggerMessage message))
                {
                    batch.Add(message);
                    if (batch.Count >= BatchSize || _Queue.Count == 0)
                    {
                        await WriteBatchAsync(batch);
                        Interlocked.Add(ref _Processed, batch.Count);
                        batch.Clear();
                        CompleteFlushWaiters();
                    }
                }
                CompleteFlushWaiters();

                if (_Queue.IsCompleted)
                    return;
            }
        }

        private async Task WriteBatchAsync(List<PlatformBatchLoggerMessage> batch)
        {
            try
            {
                await WriteMessagesAsync(batch.ToArray(), CancellationToken.None);
            }
            catch (Exception e)
            {
                // A failing output must not stop the worker; the failure goes to the simple file log.
                SimpleFileLogger.WriteLine(LoggingSection, "Failed to write {0} log messages with {1}: {2}", batch.Count, GetType().Name, e.Message);
            }
        }

        private void CompleteFlushWaiters()
        {
            lock (_FlushWaiters)
            {
                long processed = Interlocked.Read(ref _Processed);
                for (int i = _FlushWaiters.Count - 1; i >= 0; i--)
                {
                    if (_FlushWaiters[i].Key <= processed)
                    {
                        _FlushWaiters[i].Value.TrySetResult(true);
                        _FlushWaiters.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Stops the worker after it has written every queued message.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the worker after it has written every queued message.
        /// </summary>
        /// <param name="disposing"><c>true</c> when called from <see cref="Dispose()"/>.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_Disposed || !disposing)
                return;
            _Disposed = true;

            ILoggerExtensions.FlushRequested -= OnFlushRequested;
            _Stopping = true;
            _Queue.CompleteAdding();
            _Wake.Release();

            try
            {
                _Worker.Wait();
            }
            catch (AggregateException)
            {
            }
        }
    }
}
