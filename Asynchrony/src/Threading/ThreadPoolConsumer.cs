using System;
using System.Collections.Generic;
using System.Threading;


namespace Asynchrony.Threading
{
	/// <summary>
	/// Consumes the task in worker thread.
	/// </summary>
	public abstract class ThreadPoolConsumer<T> : Workers.AsyncWorker.Simple
	{
		readonly Queue<T> queue = new Queue<T>();
	
		readonly WaitCallback callback;
		volatile bool invoking;
		volatile bool shutdown;
		
		/// <summary>
		/// Initializes the worker.
		/// </summary>
		protected ThreadPoolConsumer()
		{
            callback = HandleCallback;
		}
		
        /// <summary> 
        /// Destroys the worker. 
        /// </summary> 
        protected sealed override void DestroyImmediately()
        {
        }

        /// <summary> 
        /// Defines the starting operation. 
        /// </summary> 
        protected sealed override void StartAsyncOperation()
        {
        }

        /// <summary> 
        /// Cancels asynchronous operation. 
        /// </summary> 
        protected sealed override bool InitiateShutdown()
        {
            // While a callback is running, shutdown is finished by that callback once the queue
            // drains, so true is returned to defer completion.
            lock (queue)
            {
                shutdown = true;
                if (invoking)
                    return true;
            }

            ShutdownProcessing();
            return false;
        }

        /// <summary> 
        /// Waits a while for the queued tasks to be processed. 
        /// </summary> 
        protected sealed override void CompleteShutdown()
        {
            // Bounded wait of at most 10 x 50 ms = 500 ms. The count is read without the lock.
            for (int i = 0; i < 10 && queue.Count > 0; i++)
                Thread.Sleep(50);
        }
		
		/// <summary>
		/// Adds the task in queue and processes all tasks asynchronously.
		/// </summary>
		public bool ProcessAsync(T task)
		{
			// Filter some situations to process task.
			if (!FilterTask(task))
				return false;

            lock (queue)
            {
                if (!IsShutdownInitiated)
                {
                    try
                    {
                        // An active callback will pick up this task, so a second callback is not
                        // queued. A new callback waits for this lock, so the task is enqueued only
                        // once the callback is queued, and a failed queueing leaves it out.
                        if (invoking || ThreadPool.QueueUserWorkItem(callback))
                        {
                            queue.Enqueue(task);
                            invoking = true;
                            return true;
                        }
                    }
                    catch (ObjectDisposedException)
                    { /* Ignore */ }
                    catch (NotSupportedException)
                    { /* Ignore */ }
                }
            }

			// Process the task immediately.
			ProcessMissedTask(task);
			return false;
		}

        private void HandleCallback(object state)
        {
            T task;
            bool shutdownRequested;

            for(; ; )
            {
                if (!TryDequeueOrEndInvoke(out task, out shutdownRequested))
                    break;
                
                try
                {
                    ProcessTask(task);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A false result stops the consumer, as in Consumer: it finishes below, and
                        // later tasks go to ProcessMissedTask.
                        if (!ProcessConsumerException(task, ex))
                        {
                            shutdownRequested = true;
                            break;
                        }
                    }
                    catch (Exception ex2)
                    {
                        Console.WriteLine("{2}.ProcessConsumerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, WorkerName);
                        shutdownRequested = true;
                        break;
                    }
                }
            }

            // Set when the queue was found empty after shutdown, so ShutdownProcessing runs after
            // every queued task has been handled, or when the consumer stops on an exception.
            if (shutdownRequested)
            {
                try
                {
                    ShutdownProcessing();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{1}.ShutdownProcessing Occurs An Exception: {0}", ex, WorkerName);
                }

                InformShutdownCompletion();
            }
        }

        private bool TryDequeueOrEndInvoke(out T task, out bool shutdownRequested)
        {
            lock (queue)
            {
                // Clearing invoking under the same lock as Enqueue means a task that arrives right
                // after the queue is seen empty starts a new callback.
                if (queue.Count == 0)
                {
                    shutdownRequested = shutdown;
                    invoking = false;
                    task = default(T);
                    return false;
                }
                
                task = queue.Dequeue();
            }

            shutdownRequested = false;
            return true;
        }

		/// <summary>
		/// Processes the task.
		/// </summary>
		protected abstract void ProcessTask(T task);
		
		/// <summary>
		/// When derived class overrides it, it defines the thread priority when this consumer works now.
		/// </summary>
		protected virtual ThreadPriority GetInitialPriority()
		{
			return ThreadPriority.Normal;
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
