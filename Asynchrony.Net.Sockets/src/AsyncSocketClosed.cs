/*
 * Callback raised when a socket closes, with the caller's userInfo.
 */
namespace Asynchrony.Net.Sockets {
    public delegate void AsyncSocketClosed(AsyncSocket socket, object userInfo);
}
