/*
 * Creates the asynchronous-I/O socket types: AsyncIoClientSocket for clients and
 * AsyncIoServerSocket for listeners.
 */
namespace Asynchrony.Net.Sockets.AsynchronousIo {
    internal sealed class Factory : AsyncSocketFactory {
        public override AsyncClientSocket CreateClientSocket() {
            return new AsyncIoClientSocket();
        }

        public override AsyncServerSocket CreateServerSocket() {
            return new AsyncIoServerSocket();
        }
    }
}
