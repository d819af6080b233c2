/*
 * A store monitor that watches all its SQL queries through one injected notification. The
 * notification's callback raises StoreChangedObservable with the change messages it receives. On
 * start the queries are joined into one batch, and nothing starts when the batch is empty. Broker
 * and queue names come from options and are overwritten by non-empty subclass properties. Cleanup
 * stops the notification only if a start was attempted.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.EntityFramework.Implementation;
using Platform.Services;
using Platform.Sql.ChangeMonitor;
using Platform.Sql.ChangeMonitor.Abstract;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
	public abstract class ModuleTaskStoreMonitorSql : ModuleTaskStoreMonitor<List<QueryChangeMessage>>
	{
		private readonly ILogger Logger;
		/// <summary>
		/// True from a start attempt until cleanup stops the notification; it keeps cleanup from
		/// stopping a notification that was never started.
		/// </summary>
		private bool IsNotificationStarted;

		protected readonly IQueryChangeNotification Notification;
		protected readonly IOptionsMonitor<ModuleTaskCacheRepositorySqlSettings> Options;

		public ModuleTaskStoreMonitorSql
		(
			IQueryChangeNotification monitor,
			ILoggerFactory loggerFactory = null,
			IRandomService randomService = null,
			IOptionsMonitor<ModuleTaskCacheRepositorySqlSettings> options = null
		) : base
		(
			loggerFactory: loggerFactory,
			randomService: randomService
		)
		{
			Logger = loggerFactory?.CreateLogger<ModuleTaskStoreMonitorSql>();
			Options = options;
			Notification = monitor;
			// Wired once, here, so repeated starts do not add handlers.
			Notification.Callback = (s) => SignalChanged(s);
		}

		protected abstract string SqlConnectionString { get; }
		protected abstract IEnumerable<string> GetSqlMonitorQueries();

		protected virtual string NotificationBroker => null;

		protected virtual string NotificationQueue => null;

		protected override async Task OnStartAsync(CancellationToken cancellationToken)
		{
			// Queries A and B become A, a semicolon, a carriage return and line feed, then B.
			// Empty items are kept, so the batch is empty only when there are no queries or a
			// single empty one.
			var queries = string.Join(";\r\n", GetSqlMonitorQueries());
			if (string.IsNullOrEmpty(queries))
				return;

			if (!string.IsNullOrEmpty(Options?.CurrentValue?.NotificationBroker))
			{
				Notification.NotificationBroker = Options.CurrentValue.NotificationBroker;
			}
			if (!string.IsNullOrEmpty(NotificationBroker))
			{
				Notification.NotificationBroker = NotificationBroker;
			}
			if (!string.IsNullOrEmpty(Options?.CurrentValue?.NotificationQueue))
			{
				Notification.NotificationQueue = Options.CurrentValue.NotificationQueue;
			}
			if (!string.IsNullOrEmpty(NotificationQueue))
			{
				Notification.NotificationQueue = NotificationQueue;
			}

			// Set first: a start that fails still leaves the notification added, for the cleanup to stop.
			IsNotificationStarted = true;
			await Notification.StartAsync(SqlConnectionString, queries, cancellationToken);

			await base.OnStartAsync(cancellationToken);
		}

		protected override async Task OnCleanupAsync()
		{
			// Uses CancellationToken.None so the stop is not cut short by the cancelled task
			// token; a start with no queries started no notification, so there is none to stop.
			if (IsNotificationStarted)
			{
				IsNotificationStarted = false;
				await Notification.StopAsync(CancellationToken.None);
			}

			await base.OnCleanupAsync();
		}
	}
}
