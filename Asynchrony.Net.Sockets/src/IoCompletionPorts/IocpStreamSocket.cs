/*
 * Runs a connected stream socket on SocketAsyncEventArgs, with one args object each for receive,
 * send and disconnect, and IocpSocket.OnCompleted routes their completions back. Each operation is
 * prepared, initiated and completed. Initiation enters the socket in a static per-operation
 * timeout queue while it starts the I/O, and completion takes it out again and reports TimedOut if
 * the queue fired. A sized receive, or a send that moves only part of its bytes, is restarted from
 * the point already reached until it is done. Two optional app settings, a byte limit and a
 * segment-count limit, can split a send; the unsent part is held in restList and sent once the
 * current chunk finishes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Asynchrony.Net.Sockets;
using Asynchrony.Net.Sockets.AsynchronousIo;
using Asynchrony.Net.Sockets.Collections;

namespace Asynchrony.Net.Sockets.IoCompletionPorts
{
    public sealed class IocpStreamSocket : AsyncStreamSocket, IocpSocket
    {
        /// <summary>
        /// A missing or non-integer setting leaves -1, which switches the limit off.
        /// </summary>
        public static int MAX_SEND_DATAGRAM_SIZE = LoadConfig("iocpMaxSendDatagramSize", -1);
        public static int MAX_SEND_FRAGMENT_COUNT = LoadConfig("iocpMaxSendFragmentCount", -1);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IocpStreamSocket Create(Socket s)
        {
            return new IocpStreamSocket(s, s.RemoteEndPoint);
        }

        internal IocpStreamSocket(Socket connectedSocket, EndPoint remote)
            : base(connectedSocket, remote)
        {
            this.r_args = new IocpSocketArgs<IocpStreamSocket, AsyncSocketReceived>(this);
            this.s_args = new IocpSocketArgs<IocpStreamSocket, AsyncSocketSent>(this);
            this.d_args = new IocpSocketArgs<IocpStreamSocket, AsyncSocketDisconnected>(this);
            this.r_timeout = TimeoutNode.Create(this);
            this.s_timeout = TimeoutNode.Create(this);
            this.d_timeout = TimeoutNode.Create(this);
        }

        /// <summary>
        /// The base disposal runs first, and then the three args objects are disposed.
        /// </summary>
        protected override void DisposeImpl()
        {
            base.DisposeImpl();
            this.r_args.DisposeWithoutException();
            this.s_args.DisposeWithoutException();
            this.d_args.DisposeWithoutException();
        }


        private readonly IocpSocketArgs<IocpStreamSocket, AsyncSocketReceived> r_args;
        private readonly IocpSocketArgs<IocpStreamSocket, AsyncSocketSent> s_args;
        private readonly IocpSocketArgs<IocpStreamSocket, AsyncSocketDisconnected> d_args;

        /// <summary>
        /// savedNoDelay holds the NoDelay value from before a send, restored when the send ends;
        /// sendSize is the byte total of the chunk now being sent.
        /// </summary>
        private bool savedNoDelay;
        private int sendSize;
        /// <summary>
        /// Segments to send after the current chunk, or null when the chunk is the last one.
        /// </summary>
        private IList<ArraySegment<byte>> restList;

        void IocpSocket.OnCompleted(SocketAsyncEventArgs e)
        {
            switch (e.LastOperation) {
                case SocketAsyncOperation.Disconnect:
                    // The reference check makes sure the completion came from the args object that
                    // belongs to that operation; any other completion is ignored.
                    if (ReferenceEquals(e, this.d_args))
                        CompleteAsyncDisconnect();
                    break;
                case SocketAsyncOperation.Receive:
                    if (ReferenceEquals(e, this.r_args))
                        CompleteAsyncReceive();
                    break;
                case SocketAsyncOperation.Send:
                    if (ReferenceEquals(e, this.s_args))
                        CompleteAsyncSend();
                    break;
            }
        }

        protected override AsyncResult InitiateAsyncDisconnectImpl(object context)
        {
            return DisconnectTimeoutQueue.EnqueueAtomically(
                this.d_timeout,
                context,
                () => socket.DisconnectAsync(this.d_args) ? AsyncResult.Pending : AsyncResult.NeedCompletion
            );
        }

        protected override AsyncResult CompleteAsyncDisconnectImpl(AsyncSocketDisconnected handler, object state)
        {
            DisconnectTimeoutQueue.RemoveAsync(this.d_timeout);
            // A fired timeout overrides whatever error the args object reports.
            SocketError result = d_timeout.Value.IsTimedOut ? SocketError.TimedOut : d_args.SocketError;
            if (handler != null)
                handler(this, result, state);
            return AsyncResult.Fin;
        }

        private static int LoadConfig(string key, int defaultValue)
        {
            int result;
            // TryParse returns false for a missing (null) setting, so the default is used.
            if (int.TryParse(ConfigurationManager.AppSettings[key], out result))
                return result;
            return defaultValue;
        }

        private IList<ArraySegment<byte>> ApplyMaxFragmentSize(IList<ArraySegment<byte>> list)
        {
            if (MAX_SEND_DATAGRAM_SIZE <= 0)
                return list;
            int N = list.Count;
            if (N <= 1)
                return list;
            // Segments are added to a running sum until it passes the limit. Example: with a limit
            // of 100 and segments of 60, 30 and 50, the sums are 60, 90 and 140, so the first two
            // segments (90 bytes) are sent now and the third goes to restList.
            int i = 0, sum = 0;
            foreach (var datagram in list) {
                ++i;
                sum += datagram.Count;
                if (sum <= MAX_SEND_DATAGRAM_SIZE)
                    continue;
                // When the first segment alone is over the limit, it is sent whole and by itself,
                // because segments are never split here. Example: 150 and 20 give a head of 150
                // and a rest of 20.
                if (i == 1) {
                    if (N >= 2)
                        this.restList = new PartialList<byte>(list, i, 0);
                    return new PartialList<byte>(list, 0, 0, i);
                } else {
                    this.restList = new PartialList<byte>(list, i - 1, 0);
                    return new PartialList<byte>(list, 0, 0, i - 1);
                }
            }
            return list;
        }

        private IList<ArraySegment<byte>> ApplyMaxFragmentCount(IList<ArraySegment<byte>> list)
        {
            int N = list.Count;
            // The head keeps the first MAX_SEND_FRAGMENT_COUNT segments. The tail is passed ahead
            // of any rest list already set by the size limit, so bytes keep their order.
            if (MAX_SEND_FRAGMENT_COUNT < 0 || N <= MAX_SEND_FRAGMENT_COUNT) return list;
            var length = MAX_SEND_FRAGMENT_COUNT;
            var head = new PartialList<byte>(list, 0, 0, length);
            var tail = new PartialList<byte>(list, length, 0, N - length);
            this.restList = ConcatList.Create(tail, this.restList);
            return head;
        }

        public override void AssignBuffer(byte[] buffer)
        {
            // The buffer is replaced between the same RECV state calls that receives use.
            InitiateOperationOrThrow(ref RECV);
            r_args.SetBuffer(buffer, 0, buffer.Length);
            TryCompleteOperation(ref RECV);
        }

        protected override void PrepareReceiveAsyncImpl(bool sized, int size)
        {
            if (r_args.Buffer == null)
                r_args.SetBuffer(new byte[RECV_BUFFER_SIZE], 0, RECV_BUFFER_SIZE);
            if (sized && size < 0)
                throw new ArgumentOutOfRangeException("size is less than zero");
            if (sized && size > r_args.Buffer.Length)
                throw new ArgumentException("buffer is too short");
            // -1 marks an unsized receive, which finishes after a single completion.
            r_args.ExpectedSize = sized ? size : -1;
            r_args.TransferredSize = 0;
        }

        protected override AsyncResult InitiateAsyncReceiveImpl(object context)
        {
            var args = this.r_args;
            // Only a sized receive of zero matches here (0 == 0), and it finishes without any I/O.
            if (args.ExpectedSize == args.TransferredSize) {
                args.SocketError = SocketError.Success;
                return AsyncResult.NeedCompletion;
            }
            int length = (args.ExpectedSize > 0 ? args.ExpectedSize : args.Buffer.Length);
            // Data is always added after what has arrived so far, so it starts at offset 0.
            // Example: expected 100 with 40 already received gives the window (40, 60).
            args.SetBuffer(args.TransferredSize, length - args.TransferredSize);
            return RecvTimeoutQueue.EnqueueAtomically(
                this.r_timeout,
                context,
                () => socket.ReceiveAsync(args) ? AsyncResult.Pending : AsyncResult.NeedCompletion
            );
        }

        protected override AsyncResult CompleteAsyncReceiveImpl(AsyncSocketReceived handler, object state)
        {
            RecvTimeoutQueue.RemoveAsync(this.r_timeout);
            var result = r_timeout.Value.IsTimedOut ? SocketError.TimedOut : r_args.SocketError;
            var action = ContinueReceiveIfNeeded(ref result, state);
            if (action == AsyncResult.Fin)
                action = CompleteReceive(result, handler, state);
            return action;
        }

        private AsyncResult ContinueReceiveIfNeeded(ref SocketError result, object state)
        {
            var e = this.r_args;
            if (result != SocketError.Success)
                return AsyncResult.Fin;
            e.TransferredSize += e.BytesTransferred;
            // An unsized receive finishes after one completion, whatever its byte count.
            if (e.ExpectedSize <= 0)
                return AsyncResult.Fin;
            int remain = e.ExpectedSize - e.TransferredSize;
            // A zero-byte completion means the peer closed, so a sized receive ends short.
            if (remain == 0 || e.BytesTransferred == 0)
                return AsyncResult.Fin;
            try {
                return ContinueAsyncReceive(state);
            } catch (SocketException ex) {
                // A failure while restarting the receive changes the result through ref, so the
                // handler sees that error along with the bytes gathered so far.
                result = ex.SocketErrorCode;
            } catch (ObjectDisposedException) {
                result = SocketError.Shutdown;
            } catch {
                result = SocketError.SocketError;
            }
            return AsyncResult.Fin;
        }

        private AsyncResult CompleteReceive(SocketError result, AsyncSocketReceived handler, object state)
        {
            var e = this.r_args;
            int received = e.TransferredSize;
            // The count is read and the sizes are reset before the handler runs; the handler gets
            // the whole buffer with data from offset 0.
            e.TransferredSize = 0;
            e.ExpectedSize = -1;
            try {
                handler(this, result, e.Buffer, received, state);
            } catch (Exception ex) {
                FireUnhandledException(this, ex);
            }
            return AsyncResult.Fin;
        }


        protected override void PrepareSendAsyncImpl(IList<ArraySegment<byte>> bufferList, bool nodelay)
        {
            var e = this.s_args;
            this.restList = null;
            e.TransferredSize = 0;
            bufferList = ApplyMaxFragmentSize(bufferList);
            // A single segment goes through SetBuffer with BufferList cleared;
            // SocketAsyncEventArgs cannot have a buffer and a buffer list set at once.
            if (bufferList.Count == 1) {
                var sendBuffer = bufferList[0];
                e.BufferList = null;
                e.SetBuffer(sendBuffer.Array, sendBuffer.Offset, sendBuffer.Count);
                this.sendSize = sendBuffer.Count;
            } else {
                // The count limit applies only to multi-segment lists, after the size limit has
                // already cut the list.
                bufferList = ApplyMaxFragmentCount(bufferList);
                // The single buffer is cleared before BufferList is set, since setting a list
                // while a buffer is set throws.
                e.SetBuffer(null, 0, 0);
                e.BufferList = bufferList;
                this.sendSize = CalcTotalSize(bufferList);
            }
            // The NoDelay value from before is saved so that CompleteSend can put it back after
            // the whole send, including any rest chunks.
            this.savedNoDelay = NoDelay;
            NoDelay = nodelay;
        }

        private static int CalcTotalSize(IList<ArraySegment<byte>> list)
        {
            int total = 0;
            for (int i = 0, N = list.Count; i < N; ++i)
                total += list[i].Count;
            return total;
        }

        protected override AsyncResult InitiateAsyncSendImpl(object context)
        {
            var args = this.s_args;
            if (this.sendSize == 0) {
                args.SocketError = SocketError.Success;
                return AsyncResult.NeedCompletion; // send zero-size buffer is not accepted by winsock
            } else {
                return SendTimeoutQueue.EnqueueAtomically(
                    this.s_timeout,
                    context,
                    () => socket.SendAsync(args) ? AsyncResult.Pending : AsyncResult.NeedCompletion
                );
            }
        }

        protected override AsyncResult CompleteAsyncSendImpl(AsyncSocketSent handler, object state)
        {
            SendTimeoutQueue.RemoveAsync(this.s_timeout);
            var result = s_timeout.Value.IsTimedOut ? SocketError.TimedOut : s_args.SocketError;
            var action = ContinueSendIfNeeded(ref result, state);
            if (action == AsyncResult.Fin)
                action = CompleteSend(result, handler, state);
            return action;
        }

        private AsyncResult ContinueSendIfNeeded(ref SocketError error, object state)
        {
            var e = this.s_args;
            if (error != SocketError.Success)
                return AsyncResult.Fin;
            // TransferredSize adds up the bytes of the current chunk across partial completions;
            // PrepareSendAsyncImpl sets it back to zero for each new chunk.
            e.TransferredSize += e.BytesTransferred;
            try {
                return ContinuePartialSend(state);
            } catch (SocketException ex) {
                error = ex.SocketErrorCode;
            } catch (ObjectDisposedException) {
                // This maps a disposed socket to OperationAborted, while the receive path maps it
                // to Shutdown.
                error = SocketError.OperationAborted;
            } catch {
                error = SocketError.SocketError;
            }
            return AsyncResult.Fin;
        }

        private AsyncResult ContinuePartialSend(object state)
        {
            var e = this.s_args;
            int remain = this.sendSize - e.TransferredSize;
            if (remain > 0) {
                if (e.BufferList != null) {
                    var splitted = e.BufferList;
                    // Whole segments covered by BytesTransferred are skipped, and the rest becomes
                    // a byte offset into the next segment. Example: segments of 10, 20 and 30 with
                    // 25 bytes sent give skipped 1 and num 15, so sending resumes 15 bytes into
                    // the second segment.
                    int num = e.BytesTransferred, skipped = 0;
                    foreach (var buffer in splitted) {
                        int size = buffer.Count;
                        if (num < size)
                            break;
                        num -= size;
                        ++skipped;
                    } 
                    // BytesTransferred is measured against the current list, which may itself be a
                    // view; the PartialList constructor flattens it so the offsets add up.
                    e.BufferList = new PartialList<byte>(splitted, skipped, num);
                    return ContinueAsyncSend(state);
                } else {
                    // A single buffer moves its offset forward by the bytes already sent and keeps
                    // only what remains.
                    e.SetBuffer(e.Offset + e.BytesTransferred, remain);
                    return ContinueAsyncSend(state);
                }
            } else {
                var rest = this.restList;
                if (rest != null) {
                    // restList is read and cleared before the next chunk is prepared, and
                    // preparing that chunk may set a new rest list.
                    this.restList = null;
                    bool saved = this.savedNoDelay;
                    // The current NoDelay is passed on, and savedNoDelay is put back afterwards so
                    // the value restored at the end is still the one from before the first chunk.
                    this.PrepareSendAsyncImpl(rest, NoDelay);
                    this.savedNoDelay = saved;
                    return ContinueAsyncSend(state);
                } else {
                    return AsyncResult.Fin;
                }
            }
        }

        private AsyncResult CompleteSend(SocketError error, AsyncSocketSent handler, object state)
        {
            var e = this.s_args;
            try {
                e.BufferList = null;
                e.SetBuffer(null, 0, 0);
                NoDelay = this.savedNoDelay;
            } catch {
            }
            handler(this, error, state);
            return AsyncResult.Fin;
        }


        public static int AsyncReceiveTimeout
        {
            get { return RecvTimeoutQueue.TimeoutMilliseconds; }
            // These setters change the timeout of a static queue, so they affect every
            // IocpStreamSocket.
            set { RecvTimeoutQueue.TimeoutMilliseconds = value; }
        }

        public static int AsyncSendTimeout
        {
            get { return SendTimeoutQueue.TimeoutMilliseconds; }
            set { SendTimeoutQueue.TimeoutMilliseconds = value; }
        }

        public static int AsyncDisconnectTimeout
        {
            get { return DisconnectTimeoutQueue.TimeoutMilliseconds; }
            set { DisconnectTimeoutQueue.TimeoutMilliseconds = value; }
        }

        private readonly LinkedListNode<TimeoutNode<IocpStreamSocket>> r_timeout;
        private readonly LinkedListNode<TimeoutNode<IocpStreamSocket>> s_timeout;
        private readonly LinkedListNode<TimeoutNode<IocpStreamSocket>> d_timeout;

        /// <summary>
        /// Default timeouts: 3000 ms for receive and disconnect, 15000 ms for send.
        /// </summary>
        private static TimeoutQueue<IocpStreamSocket> RecvTimeoutQueue =
            new TimeoutQueue<IocpStreamSocket>(3000, "Recv", RecvTimeoutQueue_OnTimeout);
        private static TimeoutQueue<IocpStreamSocket> SendTimeoutQueue =
            new TimeoutQueue<IocpStreamSocket>(15000, "Send", SendTimeoutQueue_OnTimeout);
        private static TimeoutQueue<IocpStreamSocket> DisconnectTimeoutQueue =
            new TimeoutQueue<IocpStreamSocket>(3000, "Disconnect", DisconnectTimeoutQueue_OnTimeout);

        private static void RecvTimeoutQueue_OnTimeout(IocpStreamSocket item, object userToken)
        {
            item.CloseWithoutException(userToken);
        }

        private static void SendTimeoutQueue_OnTimeout(IocpStreamSocket item, object userToken)
        {
            // A send timeout shuts down both directions before closing; the other timeouts only
            // close.
            item.Shutdown(SocketShutdown.Both);
            item.CloseWithoutException(userToken);
        }

        private static void DisconnectTimeoutQueue_OnTimeout(IocpStreamSocket item, object userToken)
        {
            item.CloseWithoutException(userToken);
        }

        public static void PurgeTimeoutQueues()
        {
            RecvTimeoutQueue.PurgeAsync();
            SendTimeoutQueue.PurgeAsync();
            DisconnectTimeoutQueue.PurgeAsync();
        }

        public static void ShutdownTimeoutQueues()
        {
            // Shutdown is requested on all three queues before waiting on any of them.
            RecvTimeoutQueue.ShutdownAsync();
            SendTimeoutQueue.ShutdownAsync();
            DisconnectTimeoutQueue.ShutdownAsync();
            RecvTimeoutQueue.WaitForShutdown();
            SendTimeoutQueue.WaitForShutdown();
            DisconnectTimeoutQueue.WaitForShutdown();
        }
    }
}
