using System;
using System.Threading;

namespace Asynchrony.Threading.Actors
{
	/// <summary>
	/// Maintains something in worker thread.
	/// </summary>
	public abstract class Maintainer : Actor
	{
		private readonly EventWaitHandle signal = new AutoResetEvent(false);

		/// <summary>
		/// When derived class overrides it, it defines the maintaining routine which processes main paying off.
		/// Method returns a time to next invocation.
		/// </summary>
		protected abstract TimeSpan? Maintain();

		/// <summary>
		/// Initializes the maintainer.
		/// </summary>
		protected Maintainer()
		{ }

		/// <summary> 
		/// Destroys the worker. 
		/// </summary> 
		protected sealed override void DestroyImmediately()
		{
			signal.Dispose();
		}

		/// <summary> 
		/// Request shutdown. 
		/// </summary> 
		protected sealed override void RequestShutdown() 
		{ 
			signal.Set();
		}

		/// <summary>
		/// Request maintaining.
		/// </summary>
		public void RequestMaintaining()
		{
			signal.Set();
		}

		/// <summary>
		/// Invokes the maintaining routine.
		/// </summary>
		protected override sealed void Engage()
		{
			// The first Maintain happens after one second. A null result from Maintain keeps the
			// previous interval, and a negative one maintains again at once.
			TimeSpan timeout = TimeSpan.FromSeconds(1);

			for(;;)
			{
				// Returns on a timeout or a signal. Both lead to a Maintain call unless shutdown
				// has begun.
				signal.WaitOne(timeout);

				if (IsShutdownInitiated)
				{
					ConfirmShutdown();
					break;
				}

				try
				{
					TimeSpan? ts = this.Maintain();
					if (ts != null)
						timeout = ts.Value < TimeSpan.Zero ? TimeSpan.Zero : ts.Value;
				}
				catch (Exception ex)
				{
					try
					{
						if (!ProcessMaintainerException(ex))
							break;
					}
					catch (Exception ex2)
					{
						Console.WriteLine("{2}.ProcessMaintainerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, WorkerName);
						break;
					}
				}
			}
		}
		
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
