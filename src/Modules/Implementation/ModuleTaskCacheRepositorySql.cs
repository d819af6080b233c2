/*
 * Adds SQL change notifications to the cache repository. On start, one notification is kept per
 * non-empty monitor query, and its callback calls RefreshCache. Broker and queue names come from
 * options and are overwritten by non-empty subclass properties. All notifications are started
 * before the base start triggers the first load, and they are stopped during cleanup.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.Services;
using Platform.Sql.ChangeMonitor.Abstract;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
	public class ModuleTaskCacheRepositorySqlSettings
	{
		public string NotificationQueue { get; set; }
		public string NotificationBroker { get; set; }
	}
	public abstract class ModuleTaskCacheRepositorySql<T> : ModuleTaskCacheRepository<T> where T : class
	{
		private readonly ILogger Logger;

		/// <summary>
		/// Keyed by query text, so a later start reuses the entry and callback for a query already
		/// seen instead of creating another.
		/// </summary>
		protected Dictionary<string, IQueryChangeNotification> Notifications = new Dictionary<string, IQueryChangeNotification>();
		protected readonly IQueryChangeNotificationFactory NotificationFactory;
		protected readonly IOptionsMonitor<ModuleTaskCacheRepositorySqlSettings> Options;

		public ModuleTaskCacheRepositorySql
		(
			IQueryChangeNotificationFactory notificationFactory,
			ILoggerFactory loggerFactory = null,
			IRandomService randomService = null,
			IOptionsMonitor<ModuleTaskCacheRepositorySqlSettings> options = null
		) : base
		(
			loggerFactory: loggerFactory,
			randomService: randomService
		)
		{
			Logger = loggerFactory?.CreateLogger<ModuleTaskCacheRepositorySql<T>>();
			NotificationFactory = notificationFactory;
			Options = options;
		}

		protected abstract string SqlConnectionString { get; }
		protected abstract IEnumerable<string> GetSqlMonitorQueries();

		protected virtual string NotificationBroker => null;

		protected virtual string NotificationQueue => null;

		protected override async Task OnStartAsync(CancellationToken cancellationToken)
		{
			// Null or empty query strings are dropped before any notification is made.
			var queries = GetSqlMonitorQueries().Where(q => !string.IsNullOrEmpty(q));
			foreach (var query in queries)
			{
				if (!Notifications.TryGetValue(query, out var notification))
				{
					Notifications[query] = notification = NotificationFactory.Create();
					notification.Callback = (s) => RefreshCache();
				}

				// Option values are applied first, and a non-empty subclass property then
				// overwrites them; for example, options broker A and property broker B leave B.
				if (!string.IsNullOrEmpty(Options?.CurrentValue?.NotificationBroker))
				{
					notification.NotificationBroker = Options.CurrentValue.NotificationBroker;
				}
				if (!string.IsNullOrEmpty(NotificationBroker))
				{
					notification.NotificationBroker = NotificationBroker;
				}
				if (!string.IsNullOrEmpty(Options?.CurrentValue?.NotificationQueue))
				{
					notification.NotificationQueue = Options.CurrentValue.NotificationQueue;
				}
				if (!string.IsNullOrEmpty(NotificationQueue))
				{
					notification.NotificationQueue = NotificationQueue;
				}

				// Each notification is started before the base start marks the cache dirty and
				// fires the first load.
				await notification.StartAsync(SqlConnectionString, query, cancellationToken);
			}

			await base.OnStartAsync(cancellationToken);
		}

		protected override async Task OnCleanupAsync()
		{
			foreach (var notification in Notifications)
			{
				// Stops every stored notification without a token, whatever state the task token
				// is in. The entries stay in the dictionary for a later start.
				await notification.Value.StopAsync(CancellationToken.None);
			}

			await base.OnCleanupAsync();
		}
	}
}
