using System.Reactive.Subjects;

namespace Platform.Services
{
	///<summary>
	/// An injection friendly subject
	///</summary>
	public interface ISubjectService<T> : ISubject<T>
	{
	}
}
