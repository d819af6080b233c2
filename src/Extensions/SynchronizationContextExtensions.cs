/*
 * Lets code await a SynchronizationContext directly by supplying the GetAwaiter method that await
 * looks for.
 */
using Platform.Tasks;
using System.Threading;

namespace Platform.Extensions
{
	 public static class SynchronizationContextExtensions
	 {
	  public static SynchronizationContextAwaiter GetAwaiter(this SynchronizationContext context)
	  {
	   return new SynchronizationContextAwaiter(context);
	  }
	 }
}
