namespace Asynchrony.Workers
{
	/// <summary>
	/// Represents manager which has asymmetric event delegation.
	/// </summary>
	public abstract class AsyncManager : AsyncWorker
	{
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

		/// <summary>
		/// Defines the starting operation.
		/// </summary>
		protected sealed override void StartAsyncOperation()
		{ }

		/// <summary>
		/// Cancels asynchronous operation.
		/// </summary>
		protected sealed override bool InitiateShutdown()
		{
			// Finished.
			return false;
		}

		/// <summary>
		/// Does finishing process.
		/// </summary>
		protected sealed override void CompleteShutdown()
		{
		}

	}
}
