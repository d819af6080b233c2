/*
 * Runs a subclass action on a timer whose next delay the subclass computes each round. The work
 * loop asks GetIdleDurationAsync for a wait, then waits on an auto-reset event for that long. If
 * the wait ends without the event, OnTimerAsync runs; if RecalculateTimer sets the event, the loop
 * recomputes the delay instead. Errors other than a stop are logged and followed by a ten-second
 * wait, which RecalculateTimer can cut short.
 */
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Services;
using Platform.Tasks;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
	public class SingleInstanceException : Exception
	{
		public SingleInstanceException() : base("Only a single istance is allowed for this application")
		{
		}
	}
	public abstract class ModuleTaskWithTimerAction : ModuleTask
	{
		private readonly ILogger Logger;

		private AsyncAutoResetEvent _RecalculateEvent;

		public ModuleTaskWithTimerAction
		(
			ILoggerFactory loggerFactory = null,
			IRandomService randomService = null
		) : base
		(
			loggerFactory: loggerFactory,
			randomService: randomService
		)
		{
			Logger = loggerFactory?.CreateLogger<ModuleTaskWithTimerAction>();
			// The true argument starts the event set, so the first wait returns at once and the
			// delay is computed again before any action runs.
			_RecalculateEvent = new AsyncAutoResetEvent(true);
		}

		protected abstract Task<TimeSpan?> GetIdleDurationAsync(CancellationToken cancellationToken);

		protected abstract Task OnTimerAsync(CancellationToken cancellationToken);

		/// <summary>
		/// Swallows ObjectDisposedException, so a call after the event has been disposed is
		/// ignored.
		/// </summary>
		public void RecalculateTimer()
		{
			try
			{
				_RecalculateEvent?.Set();
			}
			catch (ObjectDisposedException)
			{
			}
		}

		protected override async Task OnWorkAsync(CancellationToken cancellationToken)
		{
			while (true)
			{
				try
				{
					var duration = await GetIdleDurationAsync(cancellationToken);

					// Null means no run is scheduled: the wait is infinite, and only
					// RecalculateTimer or a stop ends it. A negative delay, for example minus five
					// seconds for an overdue run, becomes zero, so the action runs at once unless
					// the event is already set.
					if (duration == null)
					{
						Logger?.Debug(LoggerContext, "No timer run");
						duration = Timeout.InfiniteTimeSpan;
					}
					else if (duration < TimeSpan.Zero)
					{
						duration = TimeSpan.Zero;
					}
					else
					{
						Logger?.Debug(LoggerContext, $"Next timer run in {duration}");
					}

					if (await _RecalculateEvent.WaitAsync(duration.Value, cancellationToken))
						continue;
				}
				// A stop (cancellation) ends the loop; it is not an error of the timer.
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					throw;
				}
				catch (Exception ex)
				{
					Logger?.Error(LoggerContext, ex, "Error calculating next timer run");

					await _RecalculateEvent.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
					continue;
				}

				try
				{
					Logger?.Debug(LoggerContext, "Running timer action");

					await OnTimerAsync(cancellationToken);
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					throw;
				}
				catch (Exception ex)
				{
					Logger?.Error(LoggerContext, ex, "Error Running timer action");

					await _RecalculateEvent.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
				}
			}
		}
	}
}
