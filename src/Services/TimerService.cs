using System;
using System.Reactive.Subjects;
using System.Timers;


namespace Platform.Services
{
	///<summary>
	/// A reactive timer service that can be scoped and disposed
	///</summary>
	public class TimerService : ITimerService
	{
		private Timer _Timer = new Timer();
		private Subject<ElapsedEventArgs> _Subject = new Subject<ElapsedEventArgs>();

		/// <summary>
		/// Constructs a new instance
		/// </summary>
		public TimerService()
		{
			_Timer.Elapsed += _Timer_Elapsed;
		}

		///<summary>
		/// Finalizes the instance
		///</summary>
		~TimerService()
		{
			Dispose( false );
		}

		/// <inheritdoc />
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Disposes the resources of the instance
		/// </summary>
		/// <param name="disposing">Whether or not we are not disposing the resources because of garbage collection</param>
		protected virtual void Dispose( bool disposing )
		{
			// The finalizer path touches neither managed object, since they may already be
			// finalized.
			if ( disposing )
			{
				_Timer.Dispose();
				// Completing the subject tells subscribers no more ticks will arrive after
				// disposal.
				_Subject.OnCompleted();
			}
		}

		/// <inheritdoc />
		public IDisposable Subscribe( IObserver<ElapsedEventArgs> observer )
		{
			return _Subject.Subscribe( observer );
		}

		private void _Timer_Elapsed( Object sender, ElapsedEventArgs e )
		{
			// Raised on a thread pool thread, so subscribers are called off the caller's thread.
			_Subject.OnNext( e );
		}

		/// <inheritdoc />
		public void Start()
		{
			_Timer.Start();
		}

		/// <inheritdoc />
		public void Stop()
		{
			_Timer.Stop();
		}

		/// <inheritdoc />
		public bool AutoReset
		{
			get => _Timer.AutoReset;
			set
			{
				_Timer.AutoReset = value;
			}
		}

		/// <inheritdoc />
		public TimeSpan Interval
		{
			get => TimeSpan.FromMilliseconds( _Timer.Interval );
			set
			{
				// Interval must be positive; System.Timers.Timer rejects zero or negative values.
				_Timer.Interval = value.TotalMilliseconds;
			}
		}
	}
}
