/*
 * Callback for a finished connect: client socket, result, stream, state.
 */
using System.Net.Sockets;

namespace Asynchrony.Net.Sockets {
    public delegate void AsyncSocketConnected(AsyncClientSocket socket, SocketError result, AsyncStreamSocket stream, object state);
}
