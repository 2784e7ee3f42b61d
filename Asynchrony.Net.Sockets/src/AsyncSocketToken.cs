using System.Net.Sockets;

namespace Asynchrony.Net.Sockets
{
    /// <summary>
    /// Per-operation state for one asynchronous socket transfer. THandler is constrained to a
    /// reference type so Clear can set it to null; TSocket must derive from AsyncSocket.
    /// </summary>
    internal class AsyncSocketToken<TSocket, THandler>
        where TSocket: AsyncSocket
        where THandler: class
    {

        /// <summary>
        /// The object that owns this structure
        /// </summary>
        public TSocket Socket;

        public THandler Handler;

        /// <summary>
        /// Optional user object
        /// </summary>
        public object UserState;

        /// <summary>
        /// Data expected from the other client
        /// </summary>
        public int ExpectedSize;

        /// <summary>
        /// Data already transferred
        /// </summary>
        public int TransferredSize;

        /// <summary>
        /// Create an async socket token.
        /// </summary>
        /// <param name="owner">The object that owns this structure.</param>
        public AsyncSocketToken(TSocket owner)
        {
            Socket = owner;
        }

        /// <summary>
        /// Clear the AsyncSocketToken
        /// </summary>
        public void Clear()
        {
            // Only the references are dropped; ExpectedSize and TransferredSize keep their values,
            // so a reused token must reset them before its next transfer.
            Socket = null;
            Handler = null;
            UserState = null;
        }
    }
}
