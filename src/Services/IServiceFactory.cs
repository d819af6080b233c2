using System.Collections.Generic;

namespace Platform.Services
{
	///<summary>
	/// Creates instances of the specified service type
	///</summary>
	public interface IServiceFactory<T>
	{
		/// <summary>
		/// Every registered implementation
		/// </summary>
		IEnumerable<T> GetServices();
		/// <summary>
		/// The last registered implementation
		/// </summary>
		T GetService();
	}
}
