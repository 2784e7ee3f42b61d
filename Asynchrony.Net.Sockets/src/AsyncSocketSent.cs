/*
 * Callback for a finished send, carrying only result and state.
 */
using System.Net.Sockets;

namespace Asynchrony.Net.Sockets {
    public delegate void AsyncSocketSent(AsyncStreamSocket socket, SocketError result, object state);
}
