using System;
using System.Reactive.Subjects;

namespace Platform.Services
{
	///<summary>
	/// An injection friendly abstraction of the Reactive Extensions Subject class
	///</summary>
	public class SubjectService<T> : ISubjectService<T>
	{
		/// <summary>
		/// Every subscriber receives the same events; those subscribing later miss earlier values.
		/// </summary>
		private Subject<T> Subject = new Subject<T>();

		/// <inheritdoc />
		public void OnCompleted()
		{
			Subject.OnCompleted();
		}

		/// <inheritdoc />
		public void OnError( Exception error )
		{
			Subject.OnError( error );
		}

		/// <inheritdoc />
		public void OnNext( T value )
		{
			Subject.OnNext( value );
		}

		/// <inheritdoc />
		public IDisposable Subscribe( IObserver<T> observer )
		{
			return Subject.Subscribe( observer );
		}
	}
}
