using System;
using System.Collections.Generic;
using System.Linq;

namespace Asynchrony.Workers
{
	/// <summary>
	/// Maintains collection of worker.
	/// </summary>
	public abstract class AsyncCollection<T> : AsyncWorker where T : AsyncWorker
	{
		private readonly ShadowList<T> list = new ShadowList<T>();
		
        /// <summary> 
        /// Setups a context for shutdown. 
        /// </summary> 
        protected sealed override bool PrepareForOperation()
        {
            return true;
        }

        /// <summary> 
        /// Destroys a context for shutdown. 
        /// </summary> 
        protected sealed override void RollbackPreparation()
        {
        }

        /// <summary> 
        /// Defines the starting operation. 
        /// </summary> 
        protected sealed override void StartAsyncOperation()
        {
        }

        /// <summary> 
        /// Informs the derived class to begin shutdown, in which shutdown signaling of workers will occur. 
        /// </summary> 
        protected sealed override bool InitiateShutdown()
        {
            list.CompleteAdding();

            // Must not be locked: shutting down a worker removes it from the list.
            foreach (T subobj in list.GetShadowList())
            {
                subobj.ShutdownAsync();
            }

			// Not Completed.
			return false;
		}

		/// <summary> 
		/// Defines the shutdown completion condition. 
		/// </summary> 
		protected sealed override void CompleteShutdown()
		{ 
		}

		/// <summary>
		/// When derived class overrides it, it dispose the worker.
		/// </summary>
		protected override void DestroyImmediately()
		{
			list.Clear();
		}
		
		/// <summary>
		/// Gets the workers.
		/// </summary>
		public T[] GetCollection()
		{
			return list.GetShadowList();
		}

		/// <summary>
		/// Creates an array in synchronized style.
		/// </summary>
		public TElement[] ToArrayLocked<TElement>(Func<T, TElement> selector)
		{
			return list.ToArrayLocked(selector);
		}

		/// <summary>
		/// Adds the worker with assuring prepared condition.
		/// If the worker is successfully added, it returns true.
		/// </summary>
		protected bool PrepareAndAddItem(T item)
		{
			if (!item.PrepareOrDestroy())
				return false;

			lock (list.SyncRoot)
			{
				if (!CheckToAdd(item))
				{
					item.AbortAndDestroy();
					return false;
				}

				// Add fails after CompleteAdding, meaning the collection is shutting down.
				if (!list.Add(item))
				{
					item.AbortAndDestroy();
					return false;
				}

				IncrementTaskCount();
				item.ShutdownCompleted += session_ShutdownCompleted;
				
				if (!item.StartOrDestroy())
				{
					item.ShutdownCompleted -= session_ShutdownCompleted;
					list.Remove(item);
					DecrementTaskCount();
					return false;
				}
			}

			try
			{
				OnItemRegistered(item);
			}
			catch (Exception)
			{
				item.ShutdownAsync();
			}

			return true;
		}

		/// <summary>
		/// Removes the worker from the collection and shutdowns the worker.
		/// If the worker is successfully shut down, it returns true.
		/// </summary>
		protected bool RemoveAndShutdownItem(T item)
		{
            if (item == null)
                throw new ArgumentNullException();

            if (!list.Remove(item))
                return false;

            OnItemUnregistered(item);
            item.ShutdownAsync();
			return true;
		}

		/// <summary>
		/// Removes all workers which match the predicate from the collection and shutdown these workers.
		/// If the worker is successfully shut down, it returns count of worker shown down.
		/// </summary>
		protected int RemoveAndShutdownItems(Func<T, bool> predicater)
		{
			int shutdowncnt = 0;

			lock (list.SyncRoot)
			{
				// Iterates a snapshot, so RemoveAndShutdownItem can change the list during the
				// loop. The count includes items that had already been removed.
				foreach (T item in list.GetShadowList().Where(predicater))
				{
					this.RemoveAndShutdownItem(item);
					shutdowncnt++;
				}
			}

			return shutdowncnt;
		}

		// Responds worker that finished shutdown.
		private void session_ShutdownCompleted(AsyncWorker sender)
		{
			T item = (T)sender;
			item.ShutdownCompleted -= session_ShutdownCompleted;

			OnItemShutdownCompleted(item);
			
			RemoveAndShutdownItem(item);
			DecrementTaskCount();
		}

		/// <summary> 
		/// Occurs the event that waiting for adding of the new item. 
		/// </summary>
		protected virtual bool CheckToAdd(T item)
		{
			return true;
		}

		/// <summary> 
		/// Occurs the event that raised when item is registered. 
		/// </summary>
		protected virtual void OnItemRegistered(T item)
		{
		}

		/// <summary> 
		/// Occurs the event that raised when item is removed. 
		/// </summary>
		protected virtual void OnItemUnregistered(T item)
		{
		}

		/// <summary> 
		/// Occurs the event that raised when item finishes shutdown. 
		/// </summary>
		protected virtual void OnItemShutdownCompleted(T item)
		{
		}

	}
}
