/*
 * Callback for a finished disconnect with its result and state.
 */
using System.Net.Sockets;

namespace Asynchrony.Net.Sockets {
    public delegate void AsyncSocketDisconnected(AsyncStreamSocket socket, SocketError result, object state);
}
