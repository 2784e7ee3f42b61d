/*
 * Lets a completion-port socket receive finished SocketAsyncEventArgs operations.
 */
using System.Net.Sockets;

namespace Asynchrony.Net.Sockets.IoCompletionPorts {
    interface IocpSocket {
        void OnCompleted(SocketAsyncEventArgs e);
    }
}
