/*
 * Declares a cache mode enum and a cache repository contract: two reset events report loaded and
 * clean states, Reload asks for a refresh, and the generic form reads, awaits or replaces the
 * value.
 */
using Platform.Tasks;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Abstract
{
	public enum ModuleTaskCacheMode
	{
		Eager,
		Lazy
	}
	public interface ICachingRepository
	{
		AsyncManualResetEvent IsLoaded { get; }
		AsyncManualResetEvent IsClean { get; }

		void Reload();
	}
	public interface ICachingRepository<T>: ICachingRepository where T: class
	{
		IObservable<T> ReloadedObservable { get; }

		T GetCache();
		Task<T> GetCleanCacheAsync(CancellationToken cancellationToken);
		void ReplaceCache(T cache = null, bool notify = false);
	}
}
