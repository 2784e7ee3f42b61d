/*
 * Holds the state of one operation for its owning socket. It carries the IAsyncResult, the error
 * and the byte counts between the start, the callback and the completion. Clear resets only
 * Result.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Asynchrony.Net.Sockets.AsynchronousIo {
    class AsyncIoSocketToken<TSocket, THandler> where TSocket : AsyncSocket where THandler : class {
        public readonly TSocket Socket;
        public IAsyncResult Result;
        public SocketError Error;
        public EndPoint EndPoint;
        public IList<ArraySegment<byte>> BufferList;// For send only usage
        public int ExpectedSize;
        public int TransferredSize;

        public AsyncIoSocketToken(TSocket owner) {
            this.Socket = owner;
        }

        public void Clear() {
            this.Result = null;
        }
    }
}
