/*
 * Connects a client socket with the Begin/End connect pattern and gives the caller a stream socket
 * when the connect finishes. PrepareAsyncConnectImpl stores the endpoint in a token that this
 * socket owns. InitiateAsyncConnectImpl starts the connect and passes that token as the callback
 * state. CompleteAsyncConnectImpl then runs either from HandleConnect on a later callback or, when
 * the connect finished synchronously, after NeedCompletion is returned. The token carries the
 * IAsyncResult and the error between these steps, and its Clear is called before the user handler
 * runs.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Asynchrony.Net.Sockets.Collections;

namespace Asynchrony.Net.Sockets.AsynchronousIo
{
    public sealed class AsyncIoClientSocket : AsyncClientSocket
    {
        public AsyncIoClientSocket()
        {
            // One token is created per socket and serves every connect it starts; it points back
            // to this socket so the static callback can find it.
            this.args = new AsyncIoSocketToken<AsyncIoClientSocket, AsyncSocketConnected>(this);
        }

        private readonly AsyncIoSocketToken<AsyncIoClientSocket, AsyncSocketConnected> args;

        protected override void PrepareAsyncConnectImpl(EndPoint endpoint)
        {
            args.EndPoint = endpoint;
        }

        protected override AsyncResult InitiateAsyncConnectImpl(object context)
        {
            var args = this.args;
            // The endpoint slot and null are passed to Exchange, and its return value is the
            // address BeginConnect dials.
            var target = Exchange(ref args.EndPoint, null);
            var result = socket.BeginConnect(target, ConnectCallback, args);
            // On a synchronous completion the callback returns at once, so the result is stored
            // and completion is requested directly.
            if (result.CompletedSynchronously) {
                args.Result = result;
                args.Error = SocketError.Success;
                return AsyncResult.NeedCompletion;
            } else {
                return AsyncResult.Pending;
            }
        }

        /// <summary>
        /// A single static delegate serves every instance; the socket is found again through the
        /// token passed as AsyncState.
        /// </summary>
        private static readonly AsyncCallback ConnectCallback = HandleConnect;

        private static void HandleConnect(IAsyncResult ar)
        {
            // A synchronous completion is completed by the caller after NeedCompletion.
            if (ar.CompletedSynchronously)
                return;
            var token = (AsyncIoSocketToken<AsyncIoClientSocket, AsyncSocketConnected>)ar.AsyncState;
            var s = token.Socket;
            token.Error = SocketError.Success;
            token.Result = ar;
            s.CompleteAsyncConnect();
        }

        protected override AsyncResult CompleteAsyncConnectImpl(AsyncSocketConnected handler, object state)
        {
            var args = this.args;
            var ar = args.Result;
            var error = args.Error;
            // Result and Error are copied into locals first, because Clear runs before they are
            // used.
            args.Clear();
            AsyncIoStreamSocket s = null;
            try {
                // EndConnect throws when the connect failed; each exception kind is mapped to a
                // SocketError, and s stays null.
                socket.EndConnect(ar);
                s = new AsyncIoStreamSocket(socket, socket.RemoteEndPoint);
                // Detach runs only when both EndConnect and the wrapper construction succeed.
                Detach();
            } catch (SocketException ex) {
                error = ex.SocketErrorCode;
            } catch (ObjectDisposedException) {
                error = SocketError.Shutdown;
            } catch {
                error = SocketError.SocketError;
            }
            try {
                // The handler gets Success and the new stream socket, or the mapped error and
                // null.
                handler(this, error, s, state);
            } catch (Exception ex) {
                FireUnhandledException(s, ex);
            }
            return AsyncResult.Fin;
        }
    }
}
