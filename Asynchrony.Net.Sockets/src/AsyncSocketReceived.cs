/*
 * Callback for a finished receive: result, buffer, byte count, state.
 */
using System.Net.Sockets;

namespace Asynchrony.Net.Sockets {
    public delegate void AsyncSocketReceived(AsyncStreamSocket socket, SocketError result, byte[] buffer, int size, object state);
}
