/*
 * Wraps a connected TCP socket for asynchronous receive, send and disconnect with delegate
 * callbacks, plus synchronous sends and a lazily created write-only NetworkStream. Receives and
 * sends each reuse one SocketAsyncEventArgs created with the object, so at most one receive and
 * one send may be in flight at a time. An AsyncSocketToken carries the owner, pending handler,
 * user state and byte counts between the start call, the static Completed callback and the
 * matching Complete method. Sized receives and partial sends are continued inside CompleteReceive
 * and CompleteSend until all bytes have moved. A failed receive or send, or a handler that throws,
 * closes the socket.
 */
using System;
using Asynchrony.Net.Sockets;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;

namespace Ixrodor.Net
{
	public delegate void AsyncSocketDisconnected(AsyncStreamSocket socket, SocketError result);
	public delegate void AsyncSocketReceived(AsyncStreamSocket socket, SocketError result, byte[] buffer, int size, object state);
	public delegate void AsyncSocketSent(AsyncStreamSocket socket, SocketError result, object state);

	/// <summary>
	/// Per-operation state kept in UserToken: Socket stays set until Clear, Handler and UserState
	/// hold the one pending operation, and ExpectedSize and TransferredSize are used only by
	/// receives to follow a sized read across several completions.
	/// </summary>
	internal class AsyncSocketToken<TSocket, THandler>
		where TSocket : AsyncSocket
		where THandler : class
	{
		public TSocket Socket;
		public THandler Handler;
		public object UserState;
		public int ExpectedSize;
		public int TransferredSize;

		public AsyncSocketToken(TSocket owner)
		{
			this.Socket = owner;
		}

		/// <summary>
		/// Clearing Socket is what turns a completion arriving after dispose into a no-op, since
		/// every Completed handler checks it for null.
		/// </summary>
		public void Clear()
		{
			this.Socket = null;
			this.Handler = null;
			this.UserState = null;
		}
	}

	public sealed class AsyncStreamSocket : AsyncSocket
	{
		/// <summary>
		/// Size of the single receive buffer; a sized receive may ask for at most this many bytes.
		/// </summary>
		private const int RECV_BUFFER_SIZE = 1500;

		public static AsyncStreamSocket Create(Socket s)
		{
			return new AsyncStreamSocket(s, s.RemoteEndPoint);
		}

		private readonly EndPoint remote;
		private NetworkStream stream;
		/// <summary>
		/// Written by SendAsync and read by CompleteSend, possibly on another thread, to decide
		/// whether NoDelay must be switched off after the last chunk.
		/// </summary>
		private volatile bool noDelay;

		public AsyncSocketReceived Received;
		public AsyncSocketSent Sent;

		// SAEA は、コンストラクターで生成してフィールドに置く
		// See http://msdn.microsoft.com/en-us/library/system.net.sockets.socketasynceventargs.aspx
		// 
		// SAEA 生成のオーバーヘッドを削減するため、Async の Completed ハンドラーが常時ひとつのみ
		// 実行中であるとの前提に立ち、非同期操作に SAEA オブジェクトを再使用している・・・
		// ・・・ので注意が必要です
		// 
		// Completed の実行中に AsyncSocket.(Send|Receive|StartConnect|DisconnectAsync) を呼ぶこと
		// は、このようなフィールドを用いて実装されていますので、止めておいたほうが良いと思います。
		private readonly SocketAsyncEventArgs r_args = new SocketAsyncEventArgs();
		private readonly SocketAsyncEventArgs s_args = new SocketAsyncEventArgs();

		internal AsyncStreamSocket(Socket connectedSocket, EndPoint remote)
			: base(connectedSocket)
		{
			// remote は、 null を指定することができる。
			// null が指定されたときは、取得を試みる。
			// 取得に失敗したら、 null が採用される。
			if (remote != null) {
				this.remote = remote;
			}
			else {
				try {
					this.remote = this.socket.RemoteEndPoint;
				}
				catch {
					;
				}
			}

			// Synchronous sends time out after 6000 ms unless SendTimeout is changed.
			this.socket.SendTimeout = 6000;

			// stream については、 GetStream で遅延評価する

			// send/recv の初期化
			r_args.UserToken = new AsyncSocketToken<AsyncStreamSocket, AsyncSocketReceived>(this);
			// The receive buffer is allocated once and reused, so bytes passed to a receive
			// handler are overwritten by the next receive.
			r_args.SetBuffer(new byte[RECV_BUFFER_SIZE], 0, RECV_BUFFER_SIZE);
			r_args.Completed += new EventHandler<SocketAsyncEventArgs>(ReceiveAsync_Completed);
			s_args.UserToken = new AsyncSocketToken<AsyncStreamSocket, AsyncSocketSent>(this);
			s_args.Completed += new EventHandler<SocketAsyncEventArgs>(SendAsync_Completed);
		}

		/// <summary>
		/// このオブジェクトのリソースを解放します。
		/// </summary>
		protected override void DisposeImpl()
		{
			// SAEA の Completed ハンドラー
			r_args.Completed -= new EventHandler<SocketAsyncEventArgs>(ReceiveAsync_Completed);
			s_args.Completed -= new EventHandler<SocketAsyncEventArgs>(SendAsync_Completed);

			// SAEA の UserToken と、 送信受信バッファ
			((AsyncSocketToken<AsyncStreamSocket, AsyncSocketReceived>)r_args.UserToken).Clear();
			((AsyncSocketToken<AsyncStreamSocket, AsyncSocketSent>)s_args.UserToken).Clear();
			r_args.SetBuffer(null, 0, 0);
			s_args.SetBuffer(null, 0, 0);
			r_args.UserToken = null;
			s_args.UserToken = null;

			// stream
			this.stream.DisposeWithoutException();

			// SAEA
			r_args.DisposeWithoutException();
			s_args.DisposeWithoutException();

			this.Received = null;
			this.Sent = null;
			base.DisposeImpl();
		}

		// 例外を抑止してソケットをクローズします
		internal void Destroy()
		{
			try {
				socket.Close();
			}
			catch {
			}
		}

		/// <summary>
		/// このソケットの接続先を取得します。
		/// </summary>
		public EndPoint RemoteEndPoint
		{
			get
			{
				return this.remote;
			}
		}

		/// <summary>
		/// このソケットの送信タイムアウトを取得または設定します。
		/// </summary>
		public int SendTimeout
		{
			get
			{
				return this.socket.SendTimeout;
			}
			set
			{
				this.socket.SendTimeout = value;
			}
		}

		/// <summary>
		/// このソケットの送信用 Stream を取得します。
		/// </summary>
		public NetworkStream GetStream()
		{
			// If two threads race here, CompareExchange keeps the first stream stored and both
			// callers return that one.
			if (this.stream != null) {
				return this.stream;
			}
			// The stream does not own the socket, so disposing it leaves the socket open.
			var s = new NetworkStream(this.socket, FileAccess.Write, false);
			Interlocked.CompareExchange(ref this.stream, s, null);
			return this.stream;
		}

		/// <summary>
		/// 送信または受信を無効化します。
		/// </summary>
		public bool Shutdown(SocketShutdown how)
		{
			// Failure is reported as false instead of an exception.
			try {
				this.socket.Shutdown(how);
				return true;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// 非同期で切断します。
		/// </summary>
		public void DisconnectAsync(AsyncSocketDisconnected handler, object state = null)
		{
			// Unlike receive and send, each disconnect gets its own args and token, which
			// CompleteDisconnectAsync clears and disposes when done.
			var s = new AsyncSocketToken<AsyncStreamSocket, AsyncSocketDisconnected>(this);
			s.Handler = handler;
			s.UserState = state;
			var e = new SocketAsyncEventArgs();
			e.UserToken = s;
			e.Completed += new EventHandler<SocketAsyncEventArgs>(DisconnectAsync_Completed);
			// A false return means Completed will not be raised, so the completion is processed
			// here.
			if (!socket.DisconnectAsync(e)) {
				this.CompleteDisconnectAsync(e);
			}
		}

		private static void DisconnectAsync_Completed(object sender, SocketAsyncEventArgs e)
		{
			if (e.LastOperation != SocketAsyncOperation.Disconnect) {
				throw new InvalidOperationException();
			}
			var st = ((AsyncSocketToken<AsyncStreamSocket, AsyncSocketDisconnected>)e.UserToken).Socket;
			// st が null であること避けられない・・・(send/recv も同じです)
			if (st != null) {
				st.CompleteDisconnectAsync(e);
			}
		}

		private void CompleteDisconnectAsync(SocketAsyncEventArgs e)
		{
			// 完了後に SAEA を破棄する
			try {
				var st = (AsyncSocketToken<AsyncStreamSocket, AsyncSocketDisconnected>)e.UserToken;
				try {
					st.Handler(this, e.SocketError);
				}
				catch (Exception) {
					// なんにせよ、ソケットをクローズする
					Close();
				}
				finally {
					st.Clear();
				}
			}
			finally {
				if (e != null) {
					e.Dispose();
				}
			}
		}


		// 受信
		// * 受信開始時は、ReceiveAsync で SAEA を再利用します
		// * サイズ指定の受信では、指定サイズに達するまで CompleteReceive が SAEA を再利用して受信を続けます
		//   * Success の場合には、TransferredSize 参照が必要です
		//   * Failure の場合には、ソケットをクローズします

		private void ReceiveAsync(bool sized, int size, AsyncSocketReceived handler, object state = null)
		{
			if (handler == null) {
				throw new ArgumentNullException("handler");	
			}
			if (sized) {
				if (size < 0 || RECV_BUFFER_SIZE < size) {
					throw new ArgumentOutOfRangeException("size");
				}
			}

			// Continue 用に、 token に transferred = 0, expected = size(または無限), handler and/or state を保存
			var st = (AsyncSocketToken<AsyncStreamSocket, AsyncSocketReceived>)r_args.UserToken;
			// int.MaxValue marks an unsized receive, so CompleteReceive hands over whatever a
			// single receive delivered.
			st.ExpectedSize = (sized) ? size : int.MaxValue;
			st.TransferredSize = 0;
			st.Handler = handler;
			st.UserState = state;
			// A sized receive asks for exactly size bytes so nothing beyond the requested message
			// is read; an unsized one may fill the whole buffer.
			r_args.SetBuffer(0, (sized) ? size : RECV_BUFFER_SIZE);

			if (!socket.ReceiveAsync(r_args)) {
				// pending ではないみたいなので、  handler と state ナッシング
				st.Handler = null;
				st.UserState = null;
				CompleteReceive(r_args.SocketError, r_args.BytesTransferred, r_args.Buffer, handler, state);
			}
		}

		/// <summary>
		/// サイズを指定して非同期で受信します。
		/// </summary>
		public void ReceiveAsync(int size, AsyncSocketReceived handler, object state = null)
		{
			ReceiveAsync(true, size, handler, state);
		}

		/// <summary>
		/// サイズを指定して非同期で受信します。・ステートレス
		/// </summary>
		public void ReceiveAsync(int size, object state = null)
		{
			ReceiveAsync(size, this.Received, state);
		}

		/// <summary>
		/// 非同期で受信します。
		/// </summary>
		public void ReceiveAsync(AsyncSocketReceived handler, object state = null)
		{
			ReceiveAsync(false, -1, handler, state);
		}

		/// <summary>
		/// 非同期で受信します。・ステートレス
		/// </summary>
		public void ReceiveAsync(object state = null)
		{
			ReceiveAsync(this.Received, state);
		}

		//-----------------------------------------------------------

		private static void ReceiveAsync_Completed(object sender, SocketAsyncEventArgs e)
		{
			if (e.LastOperation != SocketAsyncOperation.Receive) {
				throw new InvalidOperationException();
			}
			var st = (AsyncSocketToken<AsyncStreamSocket, AsyncSocketReceived>)e.UserToken;
			var h = st.Handler;
			st.Handler = null;
			var s = st.UserState;
			st.UserState = null;
			var receiver = st.Socket;
			// st.Socket が null であることは避けられない・・・
			if (receiver != null) {
				receiver.CompleteReceive(e.SocketError, e.BytesTransferred, e.Buffer, h, s);
			}
		}

		private void CompleteReceive(SocketError error, int size, byte[] buffer, AsyncSocketReceived handler, object state)
		{
			// st.Transferred と e.Transferred とは、名称が似ているがまるで別物である！
			try {
				var st = (AsyncSocketToken<AsyncStreamSocket, AsyncSocketReceived>)r_args.UserToken;
				// TransferredSize is the running total for this receive, while size is what this
				// one completion delivered.
				st.TransferredSize += size;

				// expected をまだ満たしていない場合には、受信を続ける。
				if (error == SocketError.Success) {
					// Example: ReceiveAsync(100) first gets 40 bytes, leaving 60, so the window
					// moves to offset 40, length 60, and the receive is reissued. When the
					// remaining 60 arrive, the total is 100 and the handler runs once with size
					// 100. A zero-byte Success, meaning the peer closed, skips this and hands over
					// what has arrived so far.
					if (st.ExpectedSize != int.MaxValue && size > 0) {
						int expected = st.ExpectedSize - st.TransferredSize;
						if (expected > 0) {
							try {
								// Handler and state go back into the token because the static
								// Completed callback cleared them before calling here.
								r_args.SetBuffer(st.TransferredSize, expected);
								st.Handler = handler;
								st.UserState = state;
								if (!socket.ReceiveAsync(r_args)) {
									st.Handler = null;
									st.UserState = null;
									CompleteReceive(r_args.SocketError, r_args.BytesTransferred, r_args.Buffer, handler, state);
								}
								// Whether pending or finished synchronously, the continued receive
								// reaches the handler through a later CompleteReceive call, not
								// this one.
								return;
							}
							catch (Exception) {
								// Reported as a failure, so the socket is closed below.
								error = SocketError.SocketError;
							}
						}
					}
				}

				// expected なしか、 expected を受信し終わったので handler を呼ぶ。
				handler(this, error, buffer, st.TransferredSize, state);
			}
			catch (Exception) {
				// The catch and the finally together close the socket once: the catch covers a
				// handler that threw after success, and the finally covers every failed receive.
				if (error == SocketError.Success) {
					Close();
				}
			}
			finally {
				if (error != SocketError.Success) {
					Close();
				}
			}
		}


		/// <summary>
		/// 同期送信
		/// </summary>
		public int SendSynchronously(byte[] data, int index, int size)
		{
			// Blocks until the data is sent or SendTimeout expires and returns the byte count from
			// Socket.Send.
			return this.socket.Send(data, index, size, SocketFlags.None);
		}

		/// <summary>
		/// 同期送信(即時flush)
		/// </summary>
		public int SendSynchronously(byte[] data, int index, int size, bool nodelay)
		{
			if (!nodelay) {
				return SendSynchronously(data, index, size);
			}
			// false sends with the current setting; true forces NoDelay on for this call only.
			socket.NoDelay = true;
			try {
				return SendSynchronously(data, index, size);
			}
			finally {
				try {
					// NoDelay is reset to false rather than to its earlier value, and a failure to
					// reset is ignored.
					socket.NoDelay = false;
				}
				catch {
					;
				}
			}
		}

		/// <summary>
		/// 非同期で送信します。指定する bufferは、常にnewした別のbufferをしていしてください。
		///		成功すれば handler に、
		///		失敗すれば Close() に向かう
		/// </summary>
		/// <param name="data">送信するデータを格納している buffer。但し、他に使われないものでなければならない。</param>
		/// <param name="index">送信するバイト範囲の先頭の番号。</param>
		/// <param name="size">送信するバイト範囲の長さ。</param>
		/// <param name="handler">非同期送信の完了ハンドラー。</param>
		/// <param name="state">完了した非同期要求に関連付けられているユーザーで定義されたオブジェクト。</param>
		public void SendAsync(byte[] data, int index, int size, AsyncSocketSent handler, object state, bool nodelay = false)
		{
			if (handler == null) {
				throw new ArgumentNullException("handler");
			}
			if (data == null) {
				throw new ArgumentNullException("buffer");
			}
			// index may equal data.Length and size may be 0, which gives an empty send.
			if (index < 0 || index > data.Length) {
				throw new ArgumentOutOfRangeException("index");
			}
			if (size < 0 || size + index > data.Length) {
				throw new ArgumentOutOfRangeException("size");
			}

			// 送信の場合には、 handler and/or state storing on token
			var st = (AsyncSocketToken<AsyncStreamSocket, AsyncSocketSent>)s_args.UserToken;
			st.Handler = handler;
			st.UserState = state;
			// The caller's array is used in place, so it must not change until the handler has
			// run.
			s_args.SetBuffer(data, index, size);
			this.noDelay = nodelay;
			if (nodelay) {
				socket.NoDelay = true;
			}

			// A synchronous completion goes straight to CompleteSend, which may call SendAsync
			// again for any remainder.
			if (!socket.SendAsync(s_args)) {
				// pending ではないみたいなので、 handler と state を feed する
				CompleteSend(s_args.SocketError, s_args.Count, s_args.BytesTransferred, handler, state);
			}
		}

		/// <summary>
		/// 非同期で送信します。指定する bufferは、常にnewした別のbufferをしていしてください。・ステートレス
		/// </summary>
		public void SendAsync(byte[] data, int index, int size, object state, bool nodelay = false)
		{
			SendAsync(data, index, size, Sent, state, nodelay);
		}

		//-----------------------------------------------------------

		private static void SendAsync_Completed(object sender, SocketAsyncEventArgs e)
		{
			if (e.LastOperation != SocketAsyncOperation.Send) {
				throw new InvalidOperationException();
			}
			var st = (AsyncSocketToken<AsyncStreamSocket, AsyncSocketSent>)e.UserToken;
			var h = st.Handler;
			st.Handler = null;
			var s = st.UserState;
			st.UserState = null;
			var asStreamSocket = st.Socket;
			if (asStreamSocket != null) {
				asStreamSocket.CompleteSend(e.SocketError, e.Count, e.BytesTransferred, h, s);
			}
		}

		//-----------------------------------------------------------

		/// <summary>
		/// 送信の完了を処理し、handler を呼びます。
		/// </summary>
		private void CompleteSend(SocketError error, int size, int transferred, AsyncSocketSent handler, object state)
		{
			// 全て送信し終わるまで、送信を続けます。
			if (error == SocketError.Success) {
				// Example: a 1000-byte send that reports 600 transferred leaves 400, so SendAsync
				// is called again on the same buffer at Offset + 600 with length 400 and the same
				// noDelay. This repeats until a completion covers its whole range.
				int expected = size - transferred;
				if (expected > 0) {
					SendAsync(s_args.Buffer, s_args.Offset + transferred, expected, handler, state, noDelay);
					return;
				}
			}

			// 送信完了か送信失敗なので handler を呼びます(失敗は Close())。
			try {
				// NoDelay is switched off only after the whole buffer has gone, so every chunk of
				// a nodelay send goes out with it on.
				if (noDelay) {
					noDelay = false;
					socket.NoDelay = false;
				}
				// The buffer reference is dropped before the handler runs, so a send started from
				// the handler sets its own buffer.
				s_args.SetBuffer(null, 0, 0);
				handler(this, error, state);
			}
			catch (Exception) {
				// As in CompleteReceive, the socket is closed once: here for a handler that threw
				// after success, and in the finally for any failed send.
				if (error == SocketError.Success) {
					Close();
				}
			}
			finally {
				if (error != SocketError.Success) {
					Close();
				}
			}
		}

	}
}
