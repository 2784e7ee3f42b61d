/*
 * Callback for a finished accept: listener, result, new stream, state.
 */
using System.Net.Sockets;

namespace Asynchrony.Net.Sockets {
    public delegate void AsyncSocketAccepted(AsyncServerSocket socket, SocketError result, AsyncStreamSocket stream, object state);
}
