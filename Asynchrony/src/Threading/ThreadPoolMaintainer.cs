using System;
using System.Threading;

namespace Asynchrony.Threading
{
	/// <summary>
	/// Maintains something in worker thread.
	/// </summary>
	public abstract class ThreadPoolMaintainer : Workers.AsyncWorker.Simple
	{
		private readonly Timer timer;
		private readonly EventWaitHandle signal = new AutoResetEvent(false);

		private bool initial = true;


        /// <summary> 
        /// When derived class overrides it, it invokes the maintaining routine which processes main paying off. 
        /// Method returns a time to next invocation. 
        /// </summary> 
        protected abstract TimeSpan Maintain();

        /// <summary>
        /// Initializes the maintainer.
        /// </summary>
        protected ThreadPoolMaintainer()
        {
            this.timer = new Timer(HandleTimeout);
        }

        // Resets the timer.
        private void SetTimer(TimeSpan timeout)
        {
            // Do not re-arm once shutdown has begun, because the timer is being disposed.
            if (IsDestroyed || IsShutdownInitiated)
                return;

            try
            {
                // Due time in milliseconds with no period. Example: 1.5 s becomes 1500. A false
                // result ends the worker.
                if (!timer.Change((long)timeout.TotalMilliseconds, Timeout.Infinite))
                    InformShutdownCompletion();
            }
            catch (ObjectDisposedException)
            { /* Ignore */ }
        }

		/// <summary>
		/// Destroys the maintainer.
		/// </summary>
		protected sealed override void DestroyImmediately()
		{
			this.timer.Dispose();
			this.signal.Dispose();
		}

        /// <summary> 
        /// Defines the starting operation. 
        /// </summary> 
        protected sealed override void StartAsyncOperation()
        {
			// Maintain now.
			SetTimer(TimeSpan.Zero);
        }

        /// <summary> 
        /// Cancels asynchronous operation. 
        /// </summary> 
        protected sealed override bool InitiateShutdown()
        {
			// Dispose(WaitHandle) signals once all queued callbacks have finished, so
			// ShutdownProcessing never overlaps Maintain.
			using (var waiteddispose = new EventWaitHandle(false, EventResetMode.ManualReset))
			{
				timer.Dispose(waiteddispose);
				waiteddispose.WaitOne();
			}

			ShutdownProcessing();

            // Finished.
            return false;
        }

		/// <summary> 
		/// Does finishing process. 
		/// </summary> 
		protected sealed override void CompleteShutdown()
		{
		}
		
		/// <summary>
		/// Occurs event that notifies starting.
		/// </summary>
		protected sealed override void OnStarted()
		{
			base.OnStarted();
		}
		
		/// <summary>
		/// Occurs event that notifies completion of shutdown.
		/// </summary>
		protected sealed override void OnFinished()
		{
			FinishProcessing();
			base.OnFinished();
		}

		/// <summary>
		/// Requests maintaining.
		/// </summary>
		public void RequestMaintaining()
		{
			// Maintain now.
			SetTimer(TimeSpan.Zero);
		}

        // Invokes the maintaining routine.
        private void HandleTimeout(object state)
        {
			// RequestMaintaining can fire the timer while Maintain runs, so callbacks take turns on
			// the lock.
			lock (timer)
			{
				if (initial)
				{
					// Processing begun.
					initial = false;
					BeginProcessing();
				}

				TimeSpan timeout;

				try
				{
					// Invokes maintaining.
					timeout = Maintain();
				}
				catch (Exception ex)
				{
					// Maintainer occured exception.
					try
					{
						if (!ProcessMaintainerException(ex))
						{
							InformShutdownCompletion();// Shutdown.
							return;
						}
					}
					catch (Exception ex2)
					{
						Console.WriteLine("{2}.ProcessMaintainerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, WorkerName);
					}
				
					// After a handled exception, the next run happens in 60 seconds.
					timeout = TimeSpan.FromSeconds(60);// Default timeout.
				}


				// Force nontimeout.
				if (timeout <= TimeSpan.Zero)
					timeout = TimeSpan.Zero;


				// Wait timeout.
				SetTimer(timeout);
			}
        }
		
		/// <summary>
		/// When derived class overrides it, it defines the behavior to begin processing.
		/// </summary>
		protected virtual void BeginProcessing()
		{
		}

		/// <summary>
		/// When derived class overrides it, it defines the behavior to finish processing.
		/// </summary>
		protected virtual void FinishProcessing()
		{
		}

		/// <summary>
		/// Stops maintainer.
		/// </summary>
		protected virtual void ShutdownProcessing()
		{ }

		/// <summary>
		/// When derived class overrides it, it defines the behavior when an exception was fired in Maintain().
		/// </summary>
		protected virtual bool ProcessMaintainerException(Exception ex)
		{
			Console.WriteLine("{1}.Maintain Occured An Exception: {0}", ex, WorkerName);

			// Not Stop process.
			return true;
		}
	}
}
