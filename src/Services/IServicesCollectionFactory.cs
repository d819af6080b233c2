/*
 * Declares a single-method abstraction returning all services of type T.
 */
using System.Collections.Generic;

namespace Platform.Services
{
    public interface IServicesCollectionFactory<T>
    {
        IEnumerable<T> GetServices();
    }
}
