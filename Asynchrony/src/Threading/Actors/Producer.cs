using System;

namespace Asynchrony.Threading.Actors
{
	/// <summary>
	/// Produces the packets in worker thread.
	/// </summary>
	public abstract class Producer<T> : Actor where T : class
	{
		/// <summary>
		/// Initializes the producer.
		/// </summary>
		protected Producer()
		{ }

		/// <summary>
		/// Produces the job.
		/// </summary>
		protected sealed override void Engage()
		{
			for(;;)
			{
				T packet = null;

				try
				{
					packet = RetrievePacket();
				}
				catch (Exception ex)
				{
					try
					{
						if (ProcessProducerException(ex))
							continue;  // Goes retrieving sequence.
						else
							break;  // Stop
					}
					catch (Exception ex2)
					{
						Console.WriteLine("{2}.ProcessProducerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, WorkerName);
						break;  // Stop
					}
				}

				// Closed.
				if (packet == null)
					break;  // Stop

				try
				{
					// Packet dispatches.
					DispatchPacket(packet);
				}
				catch (Exception ex)
				{
					try
					{
						// When exception occured, invokes producer exception event.
						if (ProcessProducerException(packet, ex))
							continue;  // Goes retrieving sequence.
						else
							break;  // Stop
					}
					catch (Exception ex2)
					{
						Console.WriteLine("{2}.ProcessProducerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, WorkerName);
						break;  // Stop
					}
				}
			}
		}

		/// <summary>
		/// Retrieves new packet produced to dispatch.
		/// </summary>
		protected abstract T RetrievePacket();
		
		/// <summary>
		/// Dispatches the packet.
		/// </summary>
		protected abstract void DispatchPacket(T packet);
		
		/// <summary>
		/// When derived class overrides it, it defines the behavior when an exception was fired in RetrievePacket().
		/// </summary>
		/// <returns>True if you want to continue consuming packet, false if you want to stop consuming packet.</returns>
		protected virtual bool ProcessProducerException(Exception ex)
		{
			Console.WriteLine("{1}.RetrievePacket Occured An Exception: {0}", ex, WorkerName);

			// Continues process.
			return true;
		}
		
		/// <summary>
		/// When derived class overrides it, it defines the behavior when an exception was fired in DispatchPacket().
		/// </summary>
		/// <returns>True if you want to continue consuming packet, false if you want to stop consuming packet.</returns>
		protected virtual bool ProcessProducerException(T task, Exception ex)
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

			Console.WriteLine("{2}.DispatchPacket Occured An Exception:\nTask: {1}\nException: {0}", ex, taskstr, WorkerName);

			return true;
		}
	}
}
