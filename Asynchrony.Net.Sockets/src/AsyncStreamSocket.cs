/*
 * Wraps a connected socket as an abstract stream endpoint whose receive, send and disconnect
 * requests each go through one reusable operation object created in the constructor. A public
 * overload packs its arguments into a small struct and calls Invoke on that object; its
 * PrepareImpl and InitiateImpl forward to abstract hooks a derived class implements, and its
 * CompleteImpl passes a static trampoline plus the operation itself as state. When the derived
 * class calls that trampoline, it casts the state back and ends in the user's handler with this
 * socket as sender. Synchronous sends, a cached NoDelay value, shutdown flags and a lazily made
 * write stream sit beside that path.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using static System.Threading.Interlocked;
using static System.Threading.Thread;

namespace Asynchrony.Net.Sockets {
    public abstract class AsyncStreamSocket : AsyncSocket {
        private static readonly AsyncSocketDisconnected NullDisconnectedHandler = (_, __, ___) => { };
        private static readonly AsyncSocketSent NullSentHandler = (_, __, ___) => { };
        private static readonly AsyncSocketReceived NullRecvHandler = (_, __, ___, ____, _____) => { };

        /// <summary>
        /// One operation object per kind, created once in the constructor and reused for every
        /// request of that kind on this socket.
        /// </summary>
        private readonly AsyncDisconnectOperation disconnect;
        private readonly AsyncReceiveOperation recv;
        private readonly AsyncSendOperation send;

        /// <summary>
        /// Set once in the constructor; stays null when no endpoint was given and reading
        /// RemoteEndPoint from the socket threw.
        /// </summary>
        protected readonly EndPoint remote;

        protected const int RECV_BUFFER_SIZE = 1460;

        /// <summary>
        /// Per-kind flags for the base class helpers; SendSynchronously passes SEND by reference to
        /// InitiateOperationOrThrow and releases it with TryCompleteOperation.
        /// </summary>
        protected int RECV;
        protected int SEND;
        protected int DISCONNECT;


        /// <summary>
        /// Mirror of socket.NoDelay, read when a send leaves noDelay null and compared by the
        /// NoDelay setter so an unchanged value never touches the socket.
        /// </summary>
        private bool currentNoDelay;
        /// <summary>
        /// Created by the first GetStream call and disposed with this socket; null until then.
        /// </summary>
        private NetworkStream stream;

        /// <summary>
        /// Default handlers for the overloads that take no handler; each is read when the request
        /// is made, and all three are cleared on dispose.
        /// </summary>
        public AsyncSocketReceived Received;
        public AsyncSocketSent Sent;
        public AsyncSocketDisconnected Disconnected;

        /// <summary>
        /// Set by Shutdown and read under lock(socket) by the IsShutdownFor properties.
        /// </summary>
        private bool recvShutdown;
        private bool sendShutdown;

        /// <summary>
        /// Derived hooks: each Prepare gets the caller's arguments, each Initiate the operation
        /// context, and each Complete a trampoline plus the operation object, which must come back
        /// unchanged as the handler's state because the trampoline casts it to that operation type.
        /// </summary>
        protected abstract AsyncResult InitiateAsyncDisconnectImpl(object context);
        protected abstract AsyncResult CompleteAsyncDisconnectImpl(AsyncSocketDisconnected handler, object state);
        protected abstract void PrepareReceiveAsyncImpl(bool sized, int size);
        protected abstract AsyncResult InitiateAsyncReceiveImpl(object context);
        protected abstract AsyncResult CompleteAsyncReceiveImpl(AsyncSocketReceived handler, object state);
        protected abstract void PrepareSendAsyncImpl(IList<ArraySegment<byte>> bufferList, bool nodelay);
        protected abstract AsyncResult InitiateAsyncSendImpl(object context);
        protected abstract AsyncResult CompleteAsyncSendImpl(AsyncSocketSent handler, object state);

        public abstract void AssignBuffer(byte[] buffer);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DisconnectAsync(object state) => InvokeDisconnectAsyncImpl(Disconnected, state);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DisconnectAsync(AsyncSocketDisconnected handler, object state) => InvokeDisconnectAsyncImpl(handler, state);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void InvokeDisconnectAsyncImpl(AsyncSocketDisconnected handler, object state) =>
            disconnect.Invoke(null, handler, state);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected AsyncResult CompleteAsyncDisconnect() => disconnect.Complete();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ReceiveAsync(int size, AsyncSocketReceived handler, object state) => InvokeReceiveAsyncImpl(true, size, handler, state);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ReceiveAsync(int size, object state) => InvokeReceiveAsyncImpl(true, size, Received, state);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ReceiveAsync(AsyncSocketReceived handler, object state) => InvokeReceiveAsyncImpl(false, -1, handler, state);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ReceiveAsync(object state) => InvokeReceiveAsyncImpl(false, -1, Received, state);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void InvokeReceiveAsyncImpl(bool sized, int size, AsyncSocketReceived handler, object state) =>
            recv.Invoke(new AsyncReceiveArgs() { sized = sized, size = size }, handler, state);

        /// <summary>
        /// Let a derived class continue or finish a receive started by InvokeReceiveAsyncImpl.
        /// </summary>
        protected AsyncResult ContinueAsyncReceive(object context) => recv.Continue(context);
        protected AsyncResult CompleteAsyncReceive() => recv.Complete();

        /// <summary>
        /// Blocking send of size bytes from data starting at index, returning the count Socket.Send
        /// reports. The finally releases SEND even when Send throws, so a failed or timed-out send
        /// does not leave the flag held; SendTimeout, 6000 ms from the constructor, bounds the
        /// wait.
        /// </summary>
        public int SendSynchronously(byte[] data, int index, int size) {
            InitiateOperationOrThrow(ref SEND);
            try { return socket.Send(data, index, size, SocketFlags.None); } finally { TryCompleteOperation(ref SEND); }
        }

        public int SendSynchronously(byte[] data, int index, int size, bool nodelay) {
            // When the requested value already matches the cached one, the option is left alone.
            if (nodelay == currentNoDelay) {
                return SendSynchronously(data, index, size);
            }

            // Otherwise it is switched for this call only and put back afterwards: since the old
            // value differed from nodelay, !nodelay is the old value. Example: cached false and
            // nodelay true, so it is set true, the data is sent, then it is set back to false.
            NoDelay = nodelay;

            try {
                return SendSynchronously(data, index, size);
            } finally {
                // A failure while restoring is swallowed, so the caller sees the send's own result
                // or exception.
                try { NoDelay = !nodelay; } catch { }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendAsync(byte[] data, int index, int size, AsyncSocketSent handler, object state, bool? noDelay = null) =>
            InvokeSendAsyncImpl(handler, state, noDelay, buffer: new ArraySegment<byte>(data, index, size));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendAsync(byte[] data, AsyncSocketSent handler, object state, bool? noDelay = null) =>
            InvokeSendAsyncImpl(handler, state, noDelay, buffer: new ArraySegment<byte>(data));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendAsync(byte[] data, int index, int size, object state, bool? noDelay = null) =>
            InvokeSendAsyncImpl(Sent, state, noDelay, buffer: new ArraySegment<byte>(data, index, size));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendAsync(byte[] data, object state, bool? noDelay = null) =>
            InvokeSendAsyncImpl(Sent, state, noDelay, buffer: new ArraySegment<byte>(data, 0, data.Length));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendAsync(IList<ArraySegment<byte>> bufferList, AsyncSocketSent handler, object state, bool? noDelay = null) =>
            InvokeSendAsyncImpl(handler, state, noDelay, bufferList: bufferList);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendAsync(IList<ArraySegment<byte>> bufferList, object state, bool? noDelay = null) =>
            InvokeSendAsyncImpl(Sent, state, noDelay, bufferList: bufferList);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void InvokeSendAsyncImpl(AsyncSocketSent handler, object state, bool? nodelay, IList<ArraySegment<byte>> bufferList = null, ArraySegment<byte> buffer = default) {
            send.Invoke(new AsyncSendArgs() { bufferList = bufferList, buffer = buffer, noDelay = nodelay }, handler, state);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected AsyncResult ContinueAsyncSend(object context) => send.Continue(context);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected AsyncResult CompleteAsyncSend() => send.Complete();

        /// <summary>
        /// Expects a connected socket. A null remote is filled from socket.RemoteEndPoint, and any
        /// exception from that read is swallowed, leaving the field null.
        /// </summary>
        internal AsyncStreamSocket(Socket connectedSocket, EndPoint remote) : base(connectedSocket) {
            if (remote == null) {
                try {
                    this.remote = socket.RemoteEndPoint;
                } catch {
                }
            } else {
                this.remote = remote;
            }

            // Default timeout for blocking sends; the SendTimeout property can change it later.
            socket.SendTimeout = 6000;

            // Seeds the cache from the socket so the NoDelay getter matches the real option from
            // the start.
            currentNoDelay = socket.NoDelay;

            recv = new AsyncReceiveOperation(this);
            send = new AsyncSendOperation(this);
            disconnect = new AsyncDisconnectOperation(this);
        }

        /// <summary>
        /// The stream is null when GetStream was never called; DisposeWithoutException accepts that
        /// and swallows errors. Clearing the three handler fields drops references to user
        /// callbacks before base.DisposeImpl runs.
        /// </summary>
        protected override void DisposeImpl() {
            stream.DisposeWithoutException();
            Disconnected = null;
            Received = null;
            Sent = null;
            base.DisposeImpl();
        }

        /// <summary>
        /// Renders as S/ followed by the local endpoint text, a dash and the remote endpoint; a
        /// null remote prints as nothing.
        /// </summary>
        public override string ToString() => $"S/{LocalEndPointText}-{remote}";

        /// <summary>
        /// Closes the socket and swallows any error, without going through Dispose or its once-only
        /// guard.
        /// </summary>
        internal virtual void Destroy() {
            try { socket.Close(); } catch { }
        }

        /// <summary>
        /// Reports Socket.Connected, which reflects the state as of the most recent socket
        /// operation.
        /// </summary>
        public bool Connected {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => socket.Connected;
        }
        public EndPoint RemoteEndPoint {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => remote;
        }
        public int SendTimeout {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => socket.SendTimeout;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => socket.SendTimeout = value;
        }
        public bool NoDelay {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => currentNoDelay;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                if (value == currentNoDelay) {
                    return;
                }

                // The socket option is written first and the cache only after it, so if the socket
                // setter throws the cache keeps the old value.
                currentNoDelay = socket.NoDelay = value;
            }
        }

        [Obsolete]
        public NetworkStream GetStream(int sendTimeout = 10000) {
            var returns = stream;
            if (returns != null) {
                return returns;
            }

            // Concurrent first calls race here; only the first instance is installed, and every
            // caller then reads the installed one. The stream is write-only and does not own the
            // socket, so disposing it leaves the socket open.
            CompareExchange(ref stream, new NetworkStream(socket, FileAccess.Write, ownsSocket: false), null);

            // The timeout is applied only on this creation path; later calls return the cached
            // stream with whatever timeout it already has.
            stream.WriteTimeout = sendTimeout;
            return stream;
        }



        public bool IsShutdownForSend {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { lock (socket) { return sendShutdown; } }
        }

        public bool IsShutdownForReceive {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { lock (socket) { return recvShutdown; } }
        }

        public bool Shutdown(SocketShutdown how) {
            // The flags are recorded before the socket call, so they report the request even when
            // that call fails. A value not listed sets no flag but still reaches socket.Shutdown.
            switch (how) {
                default:
                    break;
                case SocketShutdown.Both:
                    recvShutdown = true;
                    sendShutdown = true;
                    break;
                case SocketShutdown.Send:
                    sendShutdown = true;
                    break;
                case SocketShutdown.Receive:
                    recvShutdown = true;
                    break;
            }

            try {
                // When the socket is no longer connected, the call is skipped and the method still
                // reports success.
                if (socket.Connected) {
                    socket.Shutdown(how);
                }

                return true;
            } catch (SocketException exception) {
                // A reset connection is treated as already shut down and counts as success; any
                // other socket error returns false.
                return exception.SocketErrorCode == SocketError.ConnectionReset;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Disconnect takes no arguments (an ignored object) and yields a SocketError.
        /// </summary>
        private sealed class AsyncDisconnectOperation : AsyncOperation<AsyncStreamSocket, object, SocketError, AsyncSocketDisconnected> {
            /// <summary>
            /// One static delegate shared by all instances; the instance is recovered from the
            /// state argument, so completing allocates no delegate per call.
            /// </summary>
            private static AsyncSocketDisconnected TRAMPOLINE = Trampoline;

            public AsyncDisconnectOperation(AsyncStreamSocket owner) : base(owner) { }

            protected override void PrepareImpl(object args) { }

            protected override AsyncResult InitiateImpl(object context) => owner.InitiateAsyncDisconnectImpl(context);

            protected override AsyncResult CompleteImpl() => owner.CompleteAsyncDisconnectImpl(TRAMPOLINE, this);

            protected override void CallbackHandlerImpl(SocketError result, AsyncSocketDisconnected handler, object context) {
                // Passes owner rather than the trampoline's socket argument, which is ignored.
                handler(owner, result, context);
            }

            private static void Trampoline(AsyncStreamSocket socket, SocketError result, object state) {
                ((AsyncDisconnectOperation)state).CallbackHandler(result);
            }
        }

        private struct AsyncReceiveArgs {
            public bool sized;
            public int size;
        }

        private struct AsyncReceiveResult {
            public SocketError error;
            public byte[] buffer;
            public int iosize;
        }

        private sealed class AsyncReceiveOperation : AsyncOperation<AsyncStreamSocket, AsyncReceiveArgs, AsyncReceiveResult, AsyncSocketReceived> {
            private static AsyncSocketReceived TRAMPOLINE = Trampoline;

            public AsyncReceiveOperation(AsyncStreamSocket owner) : base(owner) { }

            protected override void PrepareImpl(AsyncReceiveArgs args) => owner.PrepareReceiveAsyncImpl(args.sized, args.size);

            protected override AsyncResult InitiateImpl(object context) => owner.InitiateAsyncReceiveImpl(context);

            /// <summary>
            /// Hands over the trampoline and this operation; the derived completion must pass this
            /// object back as state.
            /// </summary>
            protected override AsyncResult CompleteImpl() => owner.CompleteAsyncReceiveImpl(TRAMPOLINE, this);

            protected override void CallbackHandlerImpl(AsyncReceiveResult result, AsyncSocketReceived handler, object state) {
                handler(owner, result.error, result.buffer, result.iosize, state);
            }

            /// <summary>
            /// Packs the three completion values into one AsyncReceiveResult because
            /// CallbackHandler takes a single result value.
            /// </summary>
            private static void Trampoline(AsyncStreamSocket socket, SocketError result, byte[] buffer, int size, object state) =>
                ((AsyncReceiveOperation)state).CallbackHandler(new AsyncReceiveResult() { error = result, buffer = buffer, iosize = size });
        }

        private struct AsyncSendArgs {
            public IList<ArraySegment<byte>> bufferList;
            public ArraySegment<byte> buffer;
            public bool? noDelay;
        }

        private sealed class AsyncSendOperation : AsyncOperation<AsyncStreamSocket, AsyncSendArgs, SocketError, AsyncSocketSent> {
            private static AsyncSocketSent TRAMPOLINE = Trampoline;

            /// <summary>
            /// One-slot list reused by every single-buffer send on this socket, so those sends
            /// allocate no list; each single-buffer PrepareImpl overwrites the segment the previous
            /// one passed on.
            /// </summary>
            private readonly ArraySegment<byte>[] singleBufferList = new ArraySegment<byte>[1];

            public AsyncSendOperation(AsyncStreamSocket owner) : base(owner) { }

            protected override void PrepareImpl(AsyncSendArgs args) {
                // Example: noDelay null while the cached value is true prepares with true; passing
                // false overrides it for this send only and leaves acting on the flag to
                // PrepareSendAsyncImpl.
                bool usingNoDelay = args.noDelay ?? owner.currentNoDelay;
                IList<ArraySegment<byte>> list = args.bufferList;

                if (list == null) {
                    singleBufferList[0] = args.buffer;
                    list = singleBufferList;
                }

                owner.PrepareSendAsyncImpl(list, usingNoDelay);
            }

            protected override AsyncResult InitiateImpl(object context) => owner.InitiateAsyncSendImpl(context);

            protected override AsyncResult CompleteImpl() => owner.CompleteAsyncSendImpl(TRAMPOLINE, this);

            protected override void CallbackHandlerImpl(SocketError result, AsyncSocketSent handler, object context) {
                handler(owner, result, context);
            }

            private static void Trampoline(AsyncStreamSocket socket, SocketError result, object state) {
                ((AsyncSendOperation)state).CallbackHandler(result);
            }

        }
    }
}
