/*
 * Runs disconnects, receives and sends on a connected socket with the Begin/End asynchronous
 * socket calls. Each kind of operation has its own token, so one of each can be outstanding
 * together. Every kind follows the same path. Initiate starts the call and returns NeedCompletion
 * if it finished inline or failed to start, and Pending otherwise. The static callback ignores
 * inline completions; otherwise it records the result and calls the base Complete method. The
 * Complete implementation calls End, maps any exception to a SocketError and calls the handler.
 * Receives read into one buffer and may span several calls to reach a requested size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Asynchrony.Net.Sockets.AsynchronousIo {
    public sealed class AsyncIoStreamSocket : AsyncStreamSocket {
        private readonly AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketDisconnected> d_args;
        private readonly AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketReceived> r_args;
        private readonly AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketSent> s_args;
        /// <summary>
        /// Receive buffer of RECV_BUFFER_SIZE bytes until AssignBuffer replaces it; the receive
        /// handler is given this same array, not a copy.
        /// </summary>
        private byte[] buf = new byte[RECV_BUFFER_SIZE];

        public AsyncIoStreamSocket(Socket connectedSocket, EndPoint remote) : base(connectedSocket, remote) {
            this.d_args = new AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketDisconnected>(this);
            this.r_args = new AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketReceived>(this);
            this.s_args = new AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketSent>(this);
        }

        /// <summary>
        /// A sized receive that spans several calls reads each part at its offset in whichever
        /// buffer is current at that call, so swapping buffers between calls splits the data.
        /// </summary>
        public override void AssignBuffer(byte[] buffer) {
            buf = buffer;
        }

        /// <summary>
        /// Static delegate shared by all instances; the token in AsyncState leads back to the
        /// socket.
        /// </summary>
        private static AsyncCallback DisconnectCallback = new AsyncCallback(AsyncIoStreamSocket.HandleDisconnect);

        protected override AsyncResult InitiateAsyncDisconnectImpl(object context) {
            Debug.Assert(context == null);
            AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketDisconnected> args = this.d_args;

            // reuseSocket is false, so the underlying socket cannot be connected again after the
            // disconnect.
            IAsyncResult iar = socket.BeginDisconnect(false, AsyncIoStreamSocket.DisconnectCallback, this.d_args);
            if(iar.CompletedSynchronously) {
                args.Result = iar;
                args.Error = SocketError.Success;
                return AsyncResult.NeedCompletion;
            }

            return AsyncResult.Pending;
        }

        /// <summary>
        /// Completes only an asynchronous completion; a synchronous one is completed by the caller
        /// after NeedCompletion.
        /// </summary>
        private static void HandleDisconnect(IAsyncResult ar) {
            Debug.Assert(ar != null);
            if(ar.CompletedSynchronously)
                return;
            AsyncIoStreamSocket socket = ((AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketDisconnected>)ar.AsyncState)?.Socket;

            // Success is only provisional here; EndDisconnect in the completion raises any real
            // failure.
            socket.d_args.Error = SocketError.Success;
            socket.d_args.Result = ar;
            socket.CompleteAsyncDisconnect();
        }

        protected override AsyncResult CompleteAsyncDisconnectImpl(AsyncSocketDisconnected handler, object state) {
            AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketDisconnected> args = this.d_args;
            IAsyncResult iar = args.Result;
            SocketError error = args.Error;
            AsyncIoStreamSocket socket = args.Socket;
            // Cleared before EndDisconnect so the token is free again whatever the End call
            // throws.
            args.Clear();

            try {
                socket.socket.EndDisconnect(iar);
            }
            catch(SocketException e) {
                error = e.SocketErrorCode;
            }
            catch(TimeoutException) {
                // Any exception type not caught above becomes the generic SocketError.
                error = SocketError.TimedOut;
            }
            catch {
                error = SocketError.SocketError;
            }

            // The handler is called exactly once per disconnect, whether it succeeded or failed.
            handler(socket, error, state);
            return AsyncResult.Fin;
        }

        private static AsyncCallback RecvCallback = new AsyncCallback(AsyncIoStreamSocket.HandleRecv);

        /// <summary>
        /// Sized receives store the total wanted, and unsized ones use -1 to mean a single read of
        /// up to the buffer length. This must run before the first InitiateAsyncReceiveImpl of a
        /// receive, because TransferredSize restarts at zero here.
        /// </summary>
        protected override void PrepareReceiveAsyncImpl(bool sized, int size) {
            AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketReceived> args = this.r_args;
            args.ExpectedSize = sized ? size : -1;
            args.TransferredSize = 0;
        }

        protected override AsyncResult InitiateAsyncReceiveImpl(object context) {
            Debug.Assert(context == null);
            AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketReceived> args = this.r_args;

            SocketError error;
            // For a sized receive of 100 bytes after 40 have arrived, this reads into buf at
            // offset 40 for up to 60 bytes. An unsized receive always starts at offset 0 with the
            // whole buffer, and a sized one must fit within buf.
            int expected = args.ExpectedSize >= 0 ? args.ExpectedSize : this.buf.Length;
            int current = args.TransferredSize;
            // The out error carries a failure detected while starting the receive, which gives no
            // result, and it is reported once the receive is completed.
            IAsyncResult iar = this.socket.BeginReceive(this.buf, current, expected - current,
                SocketFlags.None, out error, AsyncIoStreamSocket.RecvCallback, args);
            // iar is null when the start failed; completion then skips EndReceive and reports the
            // stored error.
            if(iar == null || iar.CompletedSynchronously) {
                args.Result = iar;
                args.Error = error;
                return AsyncResult.NeedCompletion;
            }

            return AsyncResult.Pending;
        }

        private static void HandleRecv(IAsyncResult ar) {
            Debug.Assert(ar != null);
            // Inline completions were already answered with NeedCompletion by the initiator, so
            // returning here avoids completing them twice.
            if(ar.CompletedSynchronously)
                return;
            AsyncIoStreamSocket socket = ((AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketReceived>)ar.AsyncState)?.Socket;

            // Provisional Success; EndReceive in the completion raises any real failure.
            socket.r_args.Error = SocketError.Success;
            socket.r_args.Result = ar;
            socket.CompleteAsyncReceive();
        }

        protected override AsyncResult CompleteAsyncReceiveImpl(AsyncSocketReceived handler, object state) {
            AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketReceived> args = this.r_args;
            IAsyncResult iar = args.Result;
            SocketError error = args.Error;
            // Captured before any continuation, so the handler gets the buffer this receive read
            // into.
            byte[] buffer = this.buf;
            try {
                // With no result the count is 0, and the error stored at start stands.
                int count = iar == null ? 0 : this.socket.EndReceive(iar);
                if(error == SocketError.Success) {
                    // A count of 0 means the peer closed the connection, so a sized receive ends
                    // short instead of issuing another receive.
                    args.TransferredSize += count;
                    // An unsized receive (ExpectedSize -1) never continues; its single read goes
                    // straight to the handler.
                    if(args.ExpectedSize > 0 && count > 0) {
                        // With an expected size of 100, a first read of 40 leaves a remainder of
                        // 60, so another receive starts. A second read of 60 leaves 0, and the
                        // handler gets size 100.
                        int remainder = args.ExpectedSize - args.TransferredSize;
                        // Returns the continuation's result, so the handler is called only when
                        // the expected size is reached, the peer closes or an error occurs.
                        if(remainder > 0)
                            return this.ContinueAsyncReceive(state);
                    }
                }
            }
            catch(SocketException e) {
                Debug.WriteLine(e);
                error = e.SocketErrorCode;
            }
            catch(TimeoutException) {
                error = SocketError.TimedOut;
            }
            catch(ObjectDisposedException) {
                // A socket that was closed surfaces as ObjectDisposedException and is reported as
                // Shutdown.
                error = SocketError.Shutdown;
            }
            catch(Exception e) {
                Debug.WriteLine(e);
                error = SocketError.SocketError;
            }

            // The total across all continuations, which can be less than requested if the peer
            // closed or an error ended the receive.
            int size = args.TransferredSize;
            args.Clear();
            handler(this, error, buffer, size, state);
            return AsyncResult.Fin;
        }

        private static AsyncCallback SendCallback = new AsyncCallback(AsyncIoStreamSocket.HandleSend);

        protected override void PrepareSendAsyncImpl(IList<ArraySegment<byte>> bufferList, bool nodelay) {
            if(bufferList == null)
                throw new ArgumentNullException();

            // Kept in the token until InitiateAsyncSendImpl picks the overload to use.
            this.s_args.BufferList = bufferList;
        }

        protected override AsyncResult InitiateAsyncSendImpl(object context) {
            Debug.Assert(context == null);
            AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketSent> args = this.s_args;

            SocketError error;
            IAsyncResult iar;
            // One segment goes through the array overload and several through the list overload;
            // an empty list also takes the list path.
            if(args.BufferList.Count == 1) {
                // iovec has dynamic memory so try single block send operation ignoring buffer quota.
                ArraySegment<byte> one = args.BufferList[0];
                iar = this.socket.BeginSend(one.Array, one.Offset, one.Count,
                    SocketFlags.None, out error, AsyncIoStreamSocket.SendCallback, args);
            }
            else {
                iar = this.socket.BeginSend(args.BufferList, SocketFlags.None, out error,
                    AsyncIoStreamSocket.SendCallback, args);
            }

            // A failure detected while starting the send gives no result; it is reported once the
            // send is completed.
            if(iar == null || iar.CompletedSynchronously) {
                args.Result = iar;
                args.Error = error;
                return AsyncResult.NeedCompletion;
            }

            return AsyncResult.Pending;
        }

        private static void HandleSend(IAsyncResult ar) {
            Debug.Assert(ar != null);
            if(ar.CompletedSynchronously)
                return;
            AsyncIoStreamSocket socket = ((AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketSent>)ar.AsyncState).Socket;

            // Provisional Success; EndSend in the completion supplies the real result.
            socket.s_args.Error = SocketError.Success;
            socket.s_args.Result = ar;
            socket.CompleteAsyncSend();
        }

        protected override AsyncResult CompleteAsyncSendImpl(AsyncSocketSent handler, object state) {
            AsyncIoSocketToken<AsyncIoStreamSocket, AsyncSocketSent> args = this.s_args;
            IAsyncResult iar = args.Result;
            SocketError error = args.Error;
            // Cleared first so the token can be reused by the next send.
            args.Clear();

            try {
                int count = iar == null ? 0 : this.socket.EndSend(iar);
                // The byte count stays in the token; the handler is told only the error.
                args.TransferredSize += count;
            }
            catch(SocketException e) {
                Debug.WriteLine(e);
                error = e.SocketErrorCode;
            }
            catch(ObjectDisposedException) {
                error = SocketError.Shutdown;
            }
            catch(Exception e) {
                Debug.WriteLine(e);
                error = SocketError.SocketError;
            }

            // The handler is called once per send, on success or failure.
            handler(this, error, state);
            return AsyncResult.Fin;
        }
    }
}
