/*
 * Keeps a value loaded by a subclass in memory and reloads it in the background. Start, Reload and
 * RefreshCache mark the value dirty, reset IsClean and fire a command trigger that is built with
 * LoadAsync and run by the work loop. LoadAsync retries until a load succeeds or the token is
 * cancelled. It then stores the value, sets the events and publishes the value to
 * ReloadedObservable.
 */
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Modules.Abstract;
using Platform.Services;
using Platform.Tasks;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
	public abstract class ModuleTaskCacheRepository<T> : ModuleTask, ICachingRepository<T> where T : class
	{
		private readonly ILogger Logger;
		private readonly AsyncCommandTrigger _CommandTrigger;

		private T _Cache;
		/// <summary>
		/// Set by every refresh request. LoadAsync clears it before loading and sets IsClean only
		/// if no request arrived during the load.
		/// </summary>
		private bool IsDirty;
		protected CancellationToken CancellationToken;

		public ModuleTaskCacheRepository
		(
			ILoggerFactory loggerFactory = null,
			IRandomService randomService = null
		) : base
		(
			loggerFactory: loggerFactory,
			randomService: randomService
		)
		{
			Logger = loggerFactory?.CreateLogger<ModuleTaskCacheRepository<T>>();
			_CommandTrigger = new AsyncCommandTrigger(LoadAsync);
		}

		public AsyncManualResetEvent IsLoaded { get; } = new AsyncManualResetEvent(false);
		public AsyncManualResetEvent IsClean { get; } = new AsyncManualResetEvent(false);

		protected override Task OnStartAsync(CancellationToken cancellationToken)
		{
			IsDirty = true;
			IsClean.Reset();
			_CommandTrigger.Trigger();
			return Task.CompletedTask;
		}

		protected override Task OnWorkAsync(CancellationToken cancellationToken)
		{
			RetryDelay.Start();
			return _CommandTrigger.RunAsync(cancellationToken);
		}

		private readonly Subject<T> ReloadedSubject = new Subject<T>();
		public IObservable<T> ReloadedObservable => ReloadedSubject.AsObservable();

		/// <summary>
		/// Throws CacheNotReadyException until a load or ReplaceCache stores a non-null value. A
		/// later ReplaceCache with null makes it throw again.
		/// </summary>
		public virtual T GetCache()
		{
			if (_Cache == null)
				throw new CacheNotReadyException();

			return _Cache;
		}

		/// <summary>
		/// Waiting on IsClean means a caller after Reload gets a value from a load that began after
		/// the request. A load already under way when Reload came leaves IsClean reset.
		/// </summary>
		public async Task<T> GetCleanCacheAsync(CancellationToken cancellationToken)
		{
			await IsClean.WaitAsync(cancellationToken);

			return GetCache();
		}

		/// <summary>
		/// A null cache clears the value but leaves the events and IsDirty as they were. With
		/// notify, even a null value is published.
		/// </summary>
		public virtual void ReplaceCache(T cache = null, bool notify = false)
		{
			_Cache = cache;

			if (cache != null)
			{
				IsDirty = false;
				IsClean.Set();
				IsLoaded.Set();
			}

			if (notify)
				ReloadedSubject.OnNext(cache);
		}

		protected virtual void RefreshCache()
		{
			Logger?.Debug(LoggerContext, "Cache changed");

			IsDirty = true;
			IsClean.Reset();
			_CommandTrigger.Trigger();
		}

		public void Reload()
		{
			Logger?.Debug(LoggerContext, "Reload cache request");

			IsDirty = true;
			IsClean.Reset();
			_CommandTrigger.Trigger();
		}

		protected virtual async Task LoadAsync(CancellationToken cancellationToken)
		{
			while (true)
			{
				try
				{
					Logger?.Debug(LoggerContext, "Loading cache");

					// Cleared before the awaits, so a Reload or RefreshCache arriving mid-load
					// sets it again and IsClean stays reset for the stale result.
					IsDirty = false;

					var cache = await LoadCacheAsync(cancellationToken);

					// The hook sees the new value while _Cache still holds the old one.
					await OnCacheChangingAsync(cache, cancellationToken);
					_Cache = cache;

					if (!IsDirty)
						IsClean.Set();

					await OnCacheChangedAsync(_Cache, cancellationToken);

					Logger?.Debug(LoggerContext, "Loaded cache");

					IsLoaded.Set();

					ReloadedSubject.OnNext(_Cache);

					RetryDelay.Start();
					break;
				}
				// A cancellation not of this token (an inner timeout) is a failed load, retried.
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					break;
				}
				catch (Exception ex)
				{
					Logger?.Error(LoggerContext, ex, "Load cache failed");
				}

				try
				{
					// If the token is cancelled during this wait, the loop ends without another
					// attempt.
					await Task.Delay(RetryDelay.GetDelay(), cancellationToken);
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		}

		protected virtual Task OnCacheChangingAsync(T cache, CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}

		protected virtual Task OnCacheChangedAsync(T cache, CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}

		protected abstract Task<T> LoadCacheAsync(CancellationToken cancellationToken);
	}
}
