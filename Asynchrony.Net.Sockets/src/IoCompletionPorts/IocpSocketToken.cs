/*
 * Holds state for one socket operation: the owning socket, a handler, caller state, and expected
 * versus transferred byte counts.
 */
using Asynchrony.Net.Sockets.IoCompletionPorts;

namespace Asynchrony.Net.Sockets.IoCompletionPorts
{
	internal class IocpSocketToken<TSocket, THandler> where TSocket : AsyncSocket where THandler : class
	{
		public TSocket Socket;
		public THandler Handler;
		public object UserState;
		public int ExpectedSize;
		public int TransferredSize;

        public IocpSocketToken(TSocket owner)
		{
			Socket = owner;
		}

		/// <summary>
		/// Drops the object references only; ExpectedSize and TransferredSize keep their values.
		/// </summary>
		public void Clear()
		{
			Socket = null;
			Handler = null;
			UserState = null;
        }
	}
}
