/*
 * Accepts incoming connections with the Begin/End asynchronous socket calls and reports each one
 * as a new AsyncIoStreamSocket. InitiateAsyncAcceptImpl starts one accept through the shared
 * token. If the accept finished inline, the caller completes it; otherwise the static callback
 * fills the token and calls CompleteAsyncAccept. CompleteAsyncAcceptImpl then calls EndAccept,
 * wraps the accepted socket, turns any exception into a SocketError and calls the handler once.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;

namespace Asynchrony.Net.Sockets.AsynchronousIo {
    public sealed class AsyncIoServerSocket : AsyncServerSocket {
        /// <summary>
        /// One token is reused for every accept, so accepts must not overlap; it carries the
        /// IAsyncResult from the start of an accept to its completion.
        /// </summary>
        private readonly AsyncIoSocketToken<AsyncIoServerSocket, AsyncSocketAccepted> args;

        public AsyncIoServerSocket() {
            this.args = new AsyncIoSocketToken<AsyncIoServerSocket, AsyncSocketAccepted>(this);
        }

        /// <summary>
        /// A single static delegate serves every instance; the token passed as state leads back to
        /// the owning server.
        /// </summary>
        private static readonly AsyncCallback AcceptCallback = new AsyncCallback(AsyncIoServerSocket.HandleAccept);

        /// <summary>
        /// If BeginAccept finished inline, the callback still runs but returns at once, so the
        /// result is stored here and the caller is told to complete it itself.
        /// </summary>
        protected override AsyncResult InitiateAsyncAcceptImpl(object context) {
            Debug.Assert(context == null);

            IAsyncResult iar = socket.BeginAccept(AsyncIoServerSocket.AcceptCallback, this.args);
            if(iar.CompletedSynchronously) {
                this.args.Result = iar;
                this.args.Error = SocketError.Success;
                return AsyncResult.NeedCompletion;
            }

            return AsyncResult.Pending;
        }

        /// <summary>
        /// Completes only accepts that completed asynchronously; synchronous ones are handled in
        /// InitiateAsyncAcceptImpl.
        /// </summary>
        private static void HandleAccept(IAsyncResult ar) {
            Debug.Assert(ar != null);
            if(ar.CompletedSynchronously)
                return;
            AsyncIoServerSocket socket = ((AsyncIoSocketToken<AsyncIoServerSocket, AsyncSocketAccepted>)ar.AsyncState)?.Socket;

            socket.args.Error = SocketError.Success;
            socket.args.Result = ar;
            socket.CompleteAsyncAccept();
        }

        protected override AsyncResult CompleteAsyncAcceptImpl(AsyncSocketAccepted handler, object state) {
            AsyncIoSocketToken<AsyncIoServerSocket, AsyncSocketAccepted> args = this.args;
            SocketError error = args.Error;
            IAsyncResult iar = args.Result;
            // Cleared before EndAccept, so the token is free for the next accept even if EndAccept
            // throws.
            args.Clear();
            AsyncIoStreamSocket stream = null;
            try {
                Socket remote = this.socket.EndAccept(iar);
                try {
                    stream = new AsyncIoStreamSocket(remote, remote.RemoteEndPoint);
                }
                catch {
                    // If wrapping fails, the accepted socket goes to DisposeWithoutException and
                    // the exception is rethrown into the mapping below.
                    remote.DisposeWithoutException();
                    throw;
                }
            }
            catch(SocketException e) {
                Debug.WriteLine(e);
                error = e.SocketErrorCode;
            }
            catch(ObjectDisposedException) {
                // A listener that was closed surfaces as ObjectDisposedException and is reported
                // as Shutdown.
                error = SocketError.Shutdown;
            }
            catch(Exception e) {
                Debug.WriteLine(e);
                error = SocketError.SocketError;
            }

            // Runs on success and on failure; stream is null whenever an exception replaced the
            // error.
            handler(this, error, stream, state);
            return AsyncResult.Fin;
        }
    }
}
