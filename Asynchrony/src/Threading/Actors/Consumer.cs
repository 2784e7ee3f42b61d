using System;
using System.Collections.Generic;
using System.Threading;

namespace Asynchrony.Threading.Actors
{
	/// <summary>
	/// Consumes the task in worker thread.
	/// </summary>
	public abstract class Consumer<T> : Actor
	{
		private readonly Queue<T> queue = new Queue<T>();
		private readonly EventWaitHandle signal = new AutoResetEvent(false);
		private volatile bool shutdown;

		/// <summary>
		/// Initializes the consumer.
		/// </summary>
		protected Consumer()
		{ }

		/// <summary> 
		/// Request shutdown. 
		/// </summary> 
		protected override void RequestShutdown()
		{
			shutdown = true;
			signal.Set();
		}

		/// <summary> 
		/// Destroys the worker. 
		/// </summary> 
		protected sealed override void DestroyImmediately()
		{
			signal.Dispose();
		}

		/// <summary>
		/// Adds the task in queue and processes all tasks asynchronously.
		/// </summary>
		public bool ProcessAsync(T task)
		{
			// Filter some situations to process task.
			if (!this.FilterTask(task))
				return false;

			// The enqueue and the shutdown check share the lock with the drain loop, so no task is
			// queued after the final drain.
			lock (queue)
			{
				if (!this.IsShutdownInitiated)
				{
					try
					{
						// Add the task in the queue.
						queue.Enqueue(task);

						// If specific consumer is working, signal him.
						signal.Set();

						return true;
					}
					catch (ObjectDisposedException)
					{
						// Disposed.
						return false;
					}
				}
			}

			// Process the task immediately.
			ProcessMissedTask(task);
			return false;
		}

		/// <summary>
		/// Drains the whole queue after each wake-up. Shutdown stops the loop only once the queue
		/// is empty, so pending tasks still run.
		/// </summary>
		protected sealed override void Engage()
		{
			bool stop = false;

			while (!stop)
			{
				// Wait task.
				signal.WaitOne();

				for(;;)
				{
					T task;

					lock (queue)
					{
						if (queue.Count == 0)
						{
							// Stop if shutdown was requested, otherwise continue waiting work.
							stop = shutdown;
							break;
						}

						task = queue.Dequeue();
					}

					try
					{
						// Invokes consumer.
						ProcessTask(task);
					}
					catch (Exception ex)
					{
						try
						{
							// Invokes processor of derived class overrides it.
							if (!ProcessConsumerException(task, ex))
							{
								// Stop task consuming.
								stop = true;
								break;
							}
						}
						catch (Exception ex2)
						{
							Console.WriteLine("{2}.ProcessConsumerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, WorkerName);

							// Stop task consuming.
							stop = true;
							break;
						}
					}
				}
			}

			// End shutdown.
			ConfirmShutdown();
		}

		/// <summary>
		/// Processes the task.
		/// </summary>
		protected abstract void ProcessTask(T task);
		
		/// <summary>
		/// When derived class overrides it, it filters the task being enqueued.
		/// </summary>
		/// <returns>If true, enqueues the task, otherwise drops the task immediately.</returns>
		protected virtual bool FilterTask(T task)
		{
			return true;
		}

		/// <summary>
		/// When derived class overrides it, it processes the task that enqueue operation was dropped in ProcessAsync().
		/// </summary>
		protected virtual void ProcessMissedTask(T task)
		{ }

		/// <summary>
		/// When derived class overrides it, it defines the behavior when an exception was fired in ProcessTask().
		/// </summary>
		protected virtual bool ProcessConsumerException(T task, Exception ex)
		{
			string taskstr;
			if (task == null)
				taskstr = "(null)";
			else
			{
				try
				{ taskstr = task.ToString(); }
				catch
				{ taskstr = "(exception)"; }
			}

			Console.WriteLine("{2}.ProcessTask Occured An Exception:\nTask: {1}\nException: {0}", ex, taskstr, WorkerName);

			// Stop process.
			return false;
		}
	}
}
