using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Asynchrony.Workers
{
	/// <summary>
	/// Represents delegate that will called when a worker shutdown completed.
	/// </summary>
	/// <param name="sender">
	/// An <see cref="AsyncWorker"/> object that indicates the source of the event.</param>
	public delegate void AsyncShutdownHandler(AsyncWorker sender);

	/// <summary>
	/// Represents object that performs asynchronous job with multiple threads.
	/// </summary>
	public abstract class AsyncWorker
	{
		/// <summary>
		/// The state only moves forward: 0 start, 1 shutdown begun, 2 shutdown finished, 3
		/// destroyed. The Is* properties test with &gt;= so that a later state also counts as every
		/// earlier one.
		/// </summary>
		private int state = StartOff;

		// States
		private const int StartOff = 0;
		private const int ShutdownBegin = 1;
		private const int ShutdownFinished = 2;
		private const int Destroyed = 3;
		
		/// <summary>
		/// Gets the name of the worker.
		/// </summary>
		public string WorkerName { get; protected set; }

		/// <summary>
		/// Gets the value indicating whether shutdown of the worker state is begun.
		/// </summary>
		public bool IsShutdownInitiated
		{
			get
			{
				return Thread.VolatileRead(ref state) >= ShutdownBegin;
			}
		}

		/// <summary>
		/// Gets the value indicating whether shutdown of the worker state is completed.
		/// </summary>
		public bool IsShutdownCompleted
		{
			get
			{
				return Thread.VolatileRead(ref state) >= ShutdownFinished;
			}
		}

		/// <summary>
		/// Gets the value indicating whether the worker is destroyed.
		/// </summary>
		public bool IsDestroyed
		{
			get
			{
				return Thread.VolatileRead(ref state) >= Destroyed;
			}
		}

		/// <summary>
		/// Occurs when the worker finished shutdown.
		/// </summary>
		public event AsyncShutdownHandler ShutdownCompleted;

		private List<AsyncWorker> subobjs;

		// Shutdown wait count.
		private int shutdownwaits = 1;
		/// <summary>
		/// Set once with Interlocked.Exchange so CompleteShutdown, the event and Destroy run at
		/// most once, even if the count passes through zero again.
		/// </summary>
		private int shutdownExecuted = 0;
		
		/// <summary>
		/// Initializes the worker.
		/// </summary>
		public AsyncWorker()
		{
			this.WorkerName = GetType().FullName;
		}

		// Prepares the worker and Sub objects.
		// If method returns false, you can't start the worker by this instance.
		// When false case, Rollback and Destroy the worker.
		// Must call Prepare() and Start() once.
		internal bool Prepare()
		{
			try
			{
				if (!PrepareForOperation())
					return false;  // Preparation refused.
			}
			catch (Exception)
			{
				return false;  // Preparation failed.
			}
			
			// Initializes subobjs, if any.
			if (subobjs != null)
			{
				int i;

				for (i = 0; i < subobjs.Count; i++)
				{
					// Preparation failed.
					if (!subobjs[i].Prepare())
						break;
				}

				if (i < subobjs.Count)
				{
					// Invoke undo.
					for (i--; i >= 0; i--)
					{
						subobjs[i].Abort(true, true);
					}

					// Rollback self
					try
					{
						RollbackPreparation();
					}
					catch (Exception) { /* Ignore. */ }

					// Preparation failed.
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Destroys the worker.
		/// </summary>
		public void Destroy()
		{
			// Exchange makes Destroy run once even when it is called from several paths, such as
			// Start failure, StartOrDestroy and DecrementTaskCount.
			if (Interlocked.Exchange(ref state, Destroyed) != Destroyed)
			{
				if (subobjs != null)
				{
					foreach (AsyncWorker subobj in subobjs)
					{
						subobj.Destroy();
					}
					this.subobjs = null;
				}
			
				DestroyImmediately();
			}
		}
		
		// Aborts the operation.
		private void Abort(bool self, bool children)
		{
			if (children)
			{
				if (subobjs != null)
				{
					foreach (AsyncWorker subobj in subobjs)
					{
						subobj.Abort(true, true);
					}
				}
			}

			if (self)
			{
				try
				{
					RollbackPreparation();
				}
				catch (Exception) { /* Ignore */ }
			}
		}

		// Starts the worker.
		// When method returns false, worker can't be made start.
		// Must call Prepare() and Start() once.
		internal bool Start()
		{
			// Start operation of derived class.
			try
			{
				StartAsyncOperation();
			}
			catch (Exception)
			{
				// Shutdown.
				shutdownwaits = 0;
				Abort(false, true);
				Destroy();

				// Throw out an exception.
				throw;
			}

			// Start children's worker, if any.
			if (subobjs != null)
			{
				bool failed = false;

				foreach (AsyncWorker subobj in subobjs)
				{
					bool subprepared = false;

					try
					{
						// If the sub worker failed to be started,
						// set the flag to begin shutdown.
						if (!subobj.Start())
							failed = true;

						subprepared = true;
					}
					catch (Exception)
					{ /* Ignore */ }

					// Rollback prepare.
					if (!subprepared)
					{
						// Only a child that threw gets its count released here. A child that
						// returned false from Start is still shut down through ShutdownAsync
						// below.
						failed = true;
						subobj.Destroy();
						DecrementTaskCount();
					}

				}

				// Initialized shutdown if some problems occurred.
				if (failed)
				{
					ShutdownAsync();
					return false;
				}
			}

			// Call user starting process.
			try
			{
				OnStarted();
			}
			catch (Exception) { /* Ignore */ }

			return true;
		}

		/// <summary>
		/// Shutdowns the worker, begins the asynchronous shutdown.
		/// </summary>
		public void ShutdownAsync()
		{
			// Irreversible.
			if (Interlocked.CompareExchange(ref state, ShutdownBegin, StartOff) == StartOff)
			{
				bool requestedShutdown;

				try
				{
					// Cancel the worker.
					requestedShutdown = InitiateShutdown();
				}
				catch (Exception)
				{
					requestedShutdown = false;
				}

				// Shutdown has completed finally.
				if (!requestedShutdown)
					InformShutdownCompletion();

				// Shutdown sub workers.
				if (subobjs != null)
				{
					foreach (AsyncWorker subobj in subobjs)
					{
						// Start to shutdown.
						if (!subobj.IsDestroyed)
							subobj.ShutdownAsync();
					}
				}
			}
		}

		/// <summary>
		/// Prepares the worker,
		/// or Destroys if the worker failed to be prepared.
		/// </summary>
		public bool PrepareOrDestroy()
		{
			if (!Prepare())
			{
				Destroy();

				return false;
			}

			// Prepared successfully.
			return true;
		}

		/// <summary>
		/// Starts the worker,
		/// and Destroys if the worker failed to be started.
		/// </summary>
		public bool StartOrDestroy()
		{
			try
			{
				if (Start())
					return true;  // Started successfully.

				else  // Start failed.
				{
					Destroy();

					return false;
				}
			}

			catch  // Start Failed.
			{
				Destroy();

				throw;  // Re-throw
			}
		}

		/// <summary>
		/// Prepares and starts the worker,
		/// or Destroys if the worker failed to be prepared ot started.
		/// </summary>
		public bool PrepareAndStartOrDestroy()
		{
			if (PrepareOrDestroy())
			{
				try
				{
					return StartOrDestroy();
				}
				catch (Exception)
				{ /* Ignore */ }
			}

			return false;
		}

		/// <summary>
		/// Prepares and starts the worker,
		/// or Raises exception if the worker failed to be prepared ot started.
		/// </summary>
		public bool PrepareAndStartOrError()
		{
			if (!PrepareAndStartOrDestroy())
				throw new ApplicationException();

			return true;
		}
		
		/// <summary>
		/// Aborts and destroys the worker.
		/// </summary>
		public void AbortAndDestroy()
		{
			Abort(true, true);
			Destroy();
		}

		/// <summary>
		/// Informs shutdown completion.
		/// </summary>
		protected void InformShutdownCompletion()
		{
			// Moves the state to ShutdownBegin when a derived worker finishes on its own without
			// ShutdownAsync. OnFinished runs only in that case, and the sub workers are shut down
			// here, since a later ShutdownAsync does nothing.
			if (Interlocked.CompareExchange(ref state, ShutdownBegin, StartOff) == StartOff)
			{
				try
				{
					OnFinished();
				}
				catch (Exception) { /* Ignore */ }

				if (subobjs != null)
				{
					foreach (AsyncWorker subobj in subobjs)
					{
						if (!subobj.IsDestroyed)
							subobj.ShutdownAsync();
					}
				}
			}

			// Only one thread can execute the following code. 
			if (Interlocked.CompareExchange(ref state, ShutdownFinished, ShutdownBegin) == ShutdownBegin)
			{
				DecrementTaskCount();
			}
		}

		/// <summary>
		/// Increments shutdown pending task count.
		/// </summary>
		protected bool IncrementTaskCount()
		{
			// Returns false when the count was 0 before the increment, meaning shutdown had
			// already completed.
			if (Interlocked.Increment(ref shutdownwaits) > 1)
				return true;

			return false;
		}

		/// <summary>
		/// Decrement shutdown pending task count.
		/// This method make event ShutdownCompleted occur with all tasks done.
		/// </summary>
		protected void DecrementTaskCount()
		{
			// The thread that brings the count to zero runs CompleteShutdown, raises
			// ShutdownCompleted and then Destroys. Handler exceptions are swallowed so the Destroy
			// step always runs.
			if (Interlocked.Decrement(ref shutdownwaits) == 0)
			{
				if (Interlocked.Exchange(ref shutdownExecuted, 1) != 0)
					return;

				try
				{
					CompleteShutdown();
				}
				catch (Exception)
				{ /* Ignore */ }

				AsyncShutdownHandler handler = ShutdownCompleted;
				if (handler != null)
				{
					try
					{
						handler(this);
					}
					catch (Exception)
					{ /* Ignore */ }
				}

				Destroy();
			}
		}

		/// <summary>
		/// Subscribes the child worker for dependent shutdown.
		/// </summary>
		protected void RegisterInnerWorker(AsyncWorker obj)
		{
			if (obj == null)
				throw new ArgumentNullException();

			lock (this)
			{
				if (subobjs == null)
					subobjs = new List<AsyncWorker>();

				subobjs.Add(obj);
				// The child's completion releases the one wait count added below. Children must be
				// registered before Prepare and Start, because those iterate subobjs without the
				// lock.
				obj.ShutdownCompleted += obj_ShutdownCompleted;

				Interlocked.Increment(ref shutdownwaits);
			}
		}

		// Responds the shutdown notification from child worker.
		private void obj_ShutdownCompleted(AsyncWorker sender)
		{
			DecrementTaskCount();
		}

		/// <summary>
		/// When derived class overrides it, it defines the preparation operation.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected abstract bool PrepareForOperation();

		/// <summary>
		/// When derived class overrides it, it defines the rollback operation.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected abstract void RollbackPreparation();

		/// <summary>
		/// When derived class overrides it, it defines the starting operation.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected abstract void StartAsyncOperation();

		/// <summary>
		/// When derived class overrides it, it defines the shutdown operation.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected abstract bool InitiateShutdown();

		/// <summary>
		/// When derived class overrides it, it defines the shutdown completion condition.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected abstract void CompleteShutdown();

		/// <summary>
		/// When derived class overrides it, it destroy the worker.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected abstract void DestroyImmediately();

		/// <summary>
		/// When derived class overrides it, it occur event that notifies starting.
		/// </summary>
		protected virtual void OnStarted()
		{ }

		/// <summary>
		/// When derived class overrides it, it occur event that notifies completion of shutdown.
		/// </summary>
		protected virtual void OnFinished()
		{ }

		#region Trivial worker classes.

		/// <summary>
		/// Represents simple worker which simplify necessary method of <see cref="AsyncWorker"/>.
		/// </summary>
		public abstract class Simple : AsyncWorker
		{
			/// <summary>
			/// Initializes the worker.
			/// </summary>
			protected Simple()
			{ }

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
			{ }
		}
		#endregion
	}

}
