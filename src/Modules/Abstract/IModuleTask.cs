/*
 * A task run under a cancellation token, and a worker variant that exposes started signals and can
 * restart.
 */
using Platform.Tasks;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Abstract
{
	public interface IModuleTask
	{
		Task RunAsync(CancellationToken cancellationToken);
	}
	public interface IModuleTaskWorker : IModuleTask
	{
		AsyncManualResetEvent IsStarted { get; }

		IObservable<bool> IsStartedObservable { get; }

		void Restart();
	}
}
