using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Configuration;
using Platform.Delays;
using Platform.Logging;
using Platform.Services;
using Platform.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
    /// <summary>
    /// Implements a backgound task object. 
    /// OnWork() should be overriden by inherited classes to run its logic
    /// </summary>
    public abstract class ModuleTask : Abstract.IModuleTaskWorker, Abstract.IModuleTask
    {
        /// <summary>
        /// Provides access to logging services
        /// </summary>
        readonly ILogger Logger;

        /// <summary>
        /// Looging context sprecific for this running instance
        /// </summary>
        protected readonly LoggerContext LoggerContext;

        /// <summary>
        /// Used to signal OUTSIDE of the runner task
        /// </summary>
        readonly Mutex Mutex = new Mutex();

        /// <summary>
        /// Emits true after each successful start and false after each stop. No value is replayed
        /// to late subscribers.
        /// </summary>
        Subject<bool> IsStartedSubject = new Subject<bool>();

        List<IDisposable> Disposables = new List<IDisposable>();

        CancellationTokenSource RestartTokenSource;

        AsyncAutoResetEvent RestartRequestEvent;

        /// <summary>
        /// Event to allow waitng
        /// </summary>
        public AsyncManualResetEvent IsStarted { get; } = new AsyncManualResetEvent(false);

        /// <summary>
        /// A missing logger factory means no logging at all. A missing random service falls back to
        /// a new RandomService.
        /// </summary>
        public ModuleTask(ILoggerFactory loggerFactory = null, IRandomService randomService = null)
        {
            loggerFactory = loggerFactory ?? ServiceLocator.Provider?.GetService<ILoggerFactory>();

            var random = randomService ?? ServiceLocator.Provider?.GetService<IRandomService>();
            random = random ?? new RandomService();

            Logger = loggerFactory?.CreateLogger<ModuleTask>();
            LoggerContext = new LoggerContext(
                "ModuleTaskName", ServiceName);

            Logger?.Debug(LoggerContext, "Task Construction");

            StartDelay = new ExponentialBackoffDelayAlgorithm(random, new ExponentialBackoffDelaySettings());
            RetryDelay = new ExponentialBackoffDelayAlgorithm(random, new ExponentialBackoffDelaySettings());
        }

        /// <summary>
        /// Service name text.
        /// By default, uses the class type name
        /// </summary>
        protected virtual string ServiceName => GetType().Name;

        /// <summary>
        /// True if task is enabled.
        /// When false, task will not be run
        /// </summary>
        protected virtual bool IsEnabled => true;

        /// <summary>
        /// Delay Algorithm before a start attempt
        /// </summary>
        protected IDelayAlgorithm StartDelay { get; set; }

        /// <summary>
        /// Delay Algorithm between retries
        /// </summary>
        protected IDelayAlgorithm RetryDelay { get; set; }

        /// <summary>
        /// Observable that can be used to monitor the start status
        /// </summary>
        public IObservable<bool> IsStartedObservable => IsStartedSubject.AsObservable();

        /// <summary>
        /// Called to check if the task can be started
        /// Returning false will delay start and retry later
        /// </summary>
        /// <returns></returns>
        protected virtual Task<bool> CanStartAsync(
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Implements entry point for a Worker Task implementation
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task RunAsync(CancellationToken cancellationToken)
        {
            // A fresh restart source and event are created on each run, so Restart has no effect
            // before RunAsync.
            RestartTokenSource = new CancellationTokenSource();
            RestartRequestEvent = new AsyncAutoResetEvent(false);
            return Task.Run(() => TaskRunner(cancellationToken),
                cancellationToken);
        }

        /// <summary>
        /// Cancels the current run and also wakes any wait on the restart event, so a task that is
        /// disabled or stopped re-enters its start loop.
        /// </summary>
        public void Restart()
        {
            lock (Mutex)
            {
                RestartTokenSource?.Cancel();
                RestartRequestEvent?.Set();
            }
        }

        /// <summary>
        /// Encapsulates the call to the start following by work follwed by stop
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task TaskRunner(CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    using (var stopSource = CancellationTokenSource
                        .CreateLinkedTokenSource(cancellationToken, RestartTokenSource.Token))
                    {
                        var started = await StartRunnerAsync(stopSource.Token);

                        //  Check if terminating
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // A start that completed is still stopped, so its resources are released.
                            if (started)
                            {
                                await StopRunnerAsync();
                            }
                            break;
                        }

                        //  Check if restarted during OnStartAsync
                        if (RestartTokenSource.IsCancellationRequested)
                        {
                            if (started)
                            {
                                await StopRunnerAsync();
                            }
                            // The source is swapped under the lock, so that Restart never cancels
                            // a source that has already been disposed.
                            lock (Mutex)
                            {
                                RestartTokenSource.Dispose();
                                RestartTokenSource = new CancellationTokenSource();
                            }
                            continue;
                        }

                        //  Long running work task
                        await WorkRunnerAsync(stopSource.Token);
                    }

                    //  Long running stop tasks
                    await StopRunnerAsync();

                    //  Check if terminating
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    //  A restart is pending
                    await RestartRequestEvent.WaitAsync(cancellationToken);
                    lock (Mutex)
                    {
                        RestartTokenSource.Dispose();
                        RestartTokenSource = new CancellationTokenSource();
                    }
                    continue;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Logger?.Error(LoggerContext, ex, "Unexpected TaskRunner Failure");
                    break;
                }
            }

            //  Release ownership of token, if not reset or used
            try
            {
                lock (Mutex)
                {
                    RestartTokenSource.Dispose();
                    RestartTokenSource = null;
                }
            }
            catch (Exception ex)
            {
                Logger?.Error(LoggerContext, ex, "Unexpected Failure releasing restart token");
            }
        }

        /// <summary>
        /// Starts the runner 
        /// </summary>
        /// <returns></returns>
        private async Task<bool> StartRunnerAsync(CancellationToken cancellationToken)
        {
            bool isdelayed = false;
            bool isdisabled = false;
            string lasterror = null;

            //  Initial start delay
            StartDelay.Start();
            RetryDelay.Start();

            while (true)
            {
                try
                {
                    //  Check for cancellation
                    cancellationToken.ThrowIfCancellationRequested();

                    //  Check if task is enabled
                    if (!IsEnabled)
                    {
                        // Logging and the backoff reset happen once per disabled spell; the flags
                        // suppress repeats while retrying.
                        if (!isdisabled)
                        {
                            Logger?.Information(LoggerContext, "Task Disabled");
                            isdisabled = true;
                            isdelayed = false;
                            lasterror = null;

                            //  Backoff initial start
                            StartDelay.Start();
                        }

                        //  Task is disabled, wait until updated
                        await RestartRequestEvent.WaitAsync(cancellationToken);
                        continue;
                    }

                    isdisabled = false;

                    //  A false CanStartAsync blocks the start
                    if (!await CanStartAsync(cancellationToken))
                    {
                        if (!isdelayed)
                        {
                            Logger?.Information(LoggerContext, "Task Delayed");
                            isdelayed = true;
                            lasterror = null;

                            //  Backoff initial start
                            StartDelay.Start();
                        }

                        //  Long start delay
                        await Task.Delay(StartDelay.GetDelay(), cancellationToken);
                        continue;
                    }

                    isdelayed = false;

                    //  Attempt start
                    if (string.IsNullOrEmpty(lasterror))
                    {
                        Logger?.Debug(LoggerContext, "Task Starting");
                    }

                    await OnStartAsync(cancellationToken);

                    lasterror = null;

                    IsStarted.Set();
                    IsStartedSubject.OnNext(true);
                    Logger?.Information(LoggerContext, "Task Started");
                    return true;
                }

                // A cancellation not of this token (an inner timeout) is a failed start, retried.
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await OnCleanupAsync();
                    }
                    catch (Exception ex)
                    {
                        Logger?.Error(LoggerContext, ex, "Task Cleanup Failed");
                    }
                    return false;
                }

                //  Allow retry
                catch (Exception ex)
                {
                    //  Log exception
                    if (!cancellationToken.IsCancellationRequested && lasterror != ex.Message + ex.StackTrace)
                    {
                        Logger?.Error(LoggerContext, ex, "Task Start Failed");
                        lasterror = ex.Message + ex.StackTrace;
                    }

                    //  Cleanup (anything is possible by now)
                    try
                    {
                        await OnCleanupAsync();
                    }
                    catch (Exception ex2)
                    {
                        Logger?.Error(LoggerContext, ex2, "Task Cleanup Failed");
                    }

                    //  Retry delay
                    try
                    {
                        // Each failure takes the next backoff step; the retry backoff is reset
                        // only when StartRunnerAsync is entered again.
                        await Task.Delay(RetryDelay.GetDelay(), cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Failures of the work are logged and swallowed, so stop and cleanup always run after work
        /// ends.
        /// </summary>
        private async Task<bool> WorkRunnerAsync(CancellationToken cancellationToken)
        {
            try
            {
                await OnWorkAsync(cancellationToken);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Logger?.Error(LoggerContext, ex, "Task Run Failed");
                return false;
            }
        }

        private async Task StopRunnerAsync()
        {
            try
            {
                Logger?.Debug(LoggerContext, "Task Stopping ...");
                await OnStopAsync();
            }
            catch (Exception ex)
            {
                Logger?.Warning(LoggerContext, ex, "Task Stop Failed");
            }

            //  Cleanup (anything is possible by now)
            try
            {
                Logger?.Debug(LoggerContext, "Task Cleanup ...");
                await OnCleanupAsync();
            }
            catch (Exception ex)
            {
                Logger?.Warning(LoggerContext, ex, "Task Cleanup Failed");
            }

            // The started state is cleared only after OnStopAsync and cleanup have finished, even
            // if either one failed.
            IsStarted.Reset();
            IsStartedSubject.OnNext(false);
            Logger?.Information(LoggerContext, "Task Stopped");
        }

        /// <summary>
        /// Virtual method to be overriden for Startup logic
        /// </summary>
        /// <returns></returns>
        protected virtual Task OnStartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Virtual method to be overriden for alternative loop implementation
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected virtual async Task OnWorkAsync(CancellationToken cancellationToken)
        {
            //  Does nothing
            var tcs = new System.Threading.Tasks.TaskCompletionSource();
            using (cancellationToken.Register(() => tcs.TrySetCanceled()))
            {
                await tcs.Task;
            }
        }

        /// <summary>
        /// Virtual method to be overriden for Stop logic
        /// </summary>
        /// <returns></returns>
        protected virtual Task OnStopAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Virtual method to be overriden for cleanup/disposal logic
        /// </summary>
        /// <returns></returns>
        protected virtual Task OnCleanupAsync()
        {
            foreach (var disposable in Disposables.Where(y => y != null))
            {
                try
                {
                    disposable.Dispose();
                }
                catch (Exception ex)
                {
                    Logger?.Error(LoggerContext, ex, $"Failed to cleanup object {disposable}");
                }
            }

            Disposables.Clear();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Registers an object to be disposed on the next cleanup, after a failed start or a stop.
        /// Null entries are skipped.
        /// </summary>
        protected T AddDisposable<T>(T disposable)
            where T : IDisposable
        {
            this.Disposables.Add(disposable);
            return disposable;
        }
    }
}
