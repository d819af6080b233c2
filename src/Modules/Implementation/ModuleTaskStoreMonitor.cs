/*
 * A base task whose work is to stay running until its token is cancelled, while subclasses call
 * SignalChanged to push values to subscribers of StoreChangedObservable. Starting does nothing at
 * this level. The SQL subclass overrides the start to wire up its notification.
 */
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Modules.Abstract;
using Platform.Services;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
	public abstract class ModuleTaskStoreMonitor<T> : ModuleTask, IStoreMonitor<T> where T : class
	{
		private readonly ILogger Logger;

		public ModuleTaskStoreMonitor
		(
			ILoggerFactory loggerFactory = null,
			IRandomService randomService = null
		) : base
		(
			loggerFactory: loggerFactory,
			randomService: randomService
		)
		{
			Logger = loggerFactory?.CreateLogger<ModuleTaskStoreMonitor<T>>();
		}

		private readonly Subject<T> StoreChangedSubject = new Subject<T>();
		public IObservable<T> StoreChangedObservable => StoreChangedSubject.AsObservable();

		protected CancellationToken CancellationToken;

		protected override Task OnStartAsync(CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}

		protected override Task OnWorkAsync(CancellationToken cancellationToken)
		{
			RetryDelay.Start();
			// An infinite delay, so the task stays running until the token is
			// cancelled.
			return Task.Delay(Timeout.Infinite, cancellationToken);
		}

		/// <summary>
		/// Logs, then calls the subject's OnNext, which runs subscribers synchronously on the
		/// caller's thread. They therefore execute inside whatever callback reported the change.
		/// </summary>
		protected virtual void SignalChanged(T args)
		{
			Logger?.Debug("Store changed");

			StoreChangedSubject.OnNext(args);
		}
	}
}
