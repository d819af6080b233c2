/*
 * Exposes an observable that publishes a value on each store change.
 */
using System;

namespace Platform.Modules.Abstract
{
	public interface IStoreMonitor<T> where T : class
	{
		IObservable<T> StoreChangedObservable { get; }
	}
}
