/*
 * Exception with a fixed message, raised when a cache is not ready.
 */
namespace Platform.Modules.Implementation
{
    public class CacheNotReadyException : System.Exception
    {
        public CacheNotReadyException()
            : base("Cache is not ready")
        {
        }
    }
}
