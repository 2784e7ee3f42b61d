using System;
using System.Threading;

namespace Asynchrony.Threading.Actors
{
	/// <summary>
	/// Represents actor that contexts his own thread.
	/// </summary>
	public abstract class Actor : Workers.AsyncWorker.Simple
	{
		private volatile Exception lastException;
		
		/// <summary>
		/// Initializes the actor.
		/// </summary>
		protected Actor()
		{
			// The hash code makes names unique across instances of the same type, for thread names
			// and log lines.
			this.WorkerName = GetType().Name + "/" + GetHashCode();
		}

		/// <summary>
		/// Defines the starting operation.
		/// </summary>
		protected sealed override void StartAsyncOperation()
		{
			var undertaker = new Thread(Undertake);
			undertaker.Priority = GetInitialPriority();

			undertaker.Start();
		}

		/// <summary> 
		/// Cancels asynchronous operation. 
		/// </summary> 
		protected sealed override bool InitiateShutdown() 
		{
			RequestShutdown();

			// Returns true because completion comes later from the thread's finally block.
			return true;
		}

		/// <summary> 
		/// Does finishing process. 
		/// </summary> 
		protected sealed override void CompleteShutdown()
		{ 
		}

        // Executes Engage.
        private void Undertake()
        {
            Thread.CurrentThread.Name = WorkerName;
            // A background thread does not keep the process alive.
            Thread.CurrentThread.IsBackground = true;	// Should be thread background process.
         

            try
            {
				try
				{
					// Initialized.
                	if (!BeginProcessing())
						return;
				}
				catch (Exception ex)
				{
					Console.WriteLine("{1}.BeginProcessing Occured An Exception: {0}", ex, WorkerName);
					this.lastException = ex;
					return;
				}

				try
				{
                	Engage();
				}

                catch (Exception ex)
                {
                    try
                    {
                        this.lastException = ex;
                        ProcessException(ex);
                    }
                    catch (Exception ex2)
                    {
						this.lastException = ex2;
                        Console.WriteLine("{2}.ProcessException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, WorkerName);
                    }
                }
                finally
                {
					try
					{
                   		FinishProcessing();
					}
					catch (Exception ex)
					{
                		this.lastException = ex;
						Console.WriteLine("{1}.FinishProcessing Occured An Exception: {0}", ex, WorkerName);
					}
                }
			}
			finally
			{
				// Runs on every exit path, including a false or failing BeginProcessing, so the
				// worker always reports completion.
				InformShutdownCompletion();// Shutdown complete.
			}
        }
		
		/// <summary>
		/// Confirms shutdown has been completed.
		/// </summary>
		protected void ConfirmShutdown()
		{
			try
			{
				ShutdownProcessing();
			}
			catch (Exception ex)
			{
				this.lastException = ex;
				Console.WriteLine("{1}.ShutdownProcessing Occurs An Exception: {0}", ex, WorkerName);
			}
		}

		/// <summary>
		/// When derived class overrides it, it defines the thread priority when this consumer works now.
		/// </summary>
		protected virtual ThreadPriority GetInitialPriority()
		{
			return ThreadPriority.Normal;
		}

		/// <summary>
		/// Begins processing.
		/// </summary>
		protected virtual bool BeginProcessing()
		{
			return true;
		}
		
		/// <summary>
		/// Ends shutdown when all tasks have processed in queue.
		/// </summary>
		protected virtual void FinishProcessing()
		{ }

		/// <summary>
		/// Does special operation of consumer during shutdown.
		/// </summary>
		protected virtual void ShutdownProcessing()
		{ }

		/// <summary>
		/// Actor body.
		/// </summary>
		protected abstract void Engage();

		/// <summary>
		/// Requests shutdown to derived class.
		/// </summary>
		protected abstract void RequestShutdown();

		/// <summary>
		/// When derived class overrides it, it defines the behavior when an exception was fired in Engage().
		/// </summary>
		protected virtual void ProcessException(Exception ex)
		{
			Console.WriteLine("{1}.Engage Occured An Exception: {0}", ex, WorkerName);
		}
	}
}
