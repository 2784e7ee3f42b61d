/*
 * Opens an outgoing IPv4 TCP connection and hands the connected socket to a callback, wrapped as
 * an AsyncStreamSocket. One SocketAsyncEventArgs is built in the constructor and reused.
 * ConnectAsync stores the handler and state in its token. The result reaches CompleteConnect in
 * one of two ways: directly, when the connect finishes synchronously, or through the static
 * ConnectAsync_Completed callback. DisposeImpl clears the token, so a completion that arrives late
 * finds no owner and is dropped.
 */
using System;
using Asynchrony.Net.Sockets;
using System.Net.Sockets;
using System.Net;

namespace Ixrodor.Net
{
	/// <summary>
	/// Called once per connect; stream is null unless result is Success.
	/// </summary>
	public delegate void AsyncSocketConnected(AsyncClientSocket socket, SocketError result, AsyncStreamSocket stream, object state);

	public sealed class AsyncClientSocket : AsyncSocket
	{
		/// <summary>
		/// Reused by every ConnectAsync call, so only one connect may be outstanding at a time.
		/// </summary>
		private readonly SocketAsyncEventArgs args;

		/// <summary>
		/// Handler used by the ConnectAsync overload without a handler; it is read when that
		/// overload is called, not when the connect completes.
		/// </summary>
		public AsyncSocketConnected Connected;

		public AsyncClientSocket()
		{
			args = new SocketAsyncEventArgs();
			// The Completed handler is static and finds this instance only through this token.
			args.UserToken = new AsyncSocketToken<AsyncClientSocket, AsyncSocketConnected>(this);
			args.Completed += new EventHandler<SocketAsyncEventArgs>(ConnectAsync_Completed);
		}

		protected override void DisposeImpl()
		{
			// The subscription and the token are cleared before the args are disposed, so a
			// completion arriving during or after disposal sees a null Socket and does nothing.
			args.Completed -= new EventHandler<SocketAsyncEventArgs>(ConnectAsync_Completed);
			((AsyncSocketToken<AsyncClientSocket, AsyncSocketConnected>)args.UserToken).Clear();
			args.UserToken = null;

			args.DisposeWithoutException();

			Connected = null;
			base.DisposeImpl();
		}

		/// <summary>
		/// 指定したターゲットに非同期で接続します。
		/// </summary>
		/// <param name="endpoint">相手のソケットアドレス</param>
		/// <param name="handler">非同期接続の完了ハンドラー</param>
		/// <param name="state">完了した非同期要求に関連付けられているユーザーで定義されたオブジェクト。</param>
		public void ConnectAsync(EndPoint endpoint, AsyncSocketConnected handler, object state = null)
		{
			var st = (AsyncSocketToken<AsyncClientSocket, AsyncSocketConnected>)args.UserToken;
			st.Handler = handler;
			st.UserState = state;
			args.RemoteEndPoint = endpoint;
			// A false return means the connect already finished and Completed will not be raised,
			// so the result is processed here on the calling thread.
			if (!socket.ConnectAsync(args)) {
				// pending ではないみたいなので、 handler と state を feed する
				st.Handler = null;
				st.UserState = null;
				CompleteConnect(args.SocketError, args.ConnectSocket, args.RemoteEndPoint, handler, state);
			}
		}

		/// <summary>
		/// 指定したターゲットに非同期で接続します。・ステートレス
		/// </summary>
		public void ConnectAsync(EndPoint endpoint, object state = null)
		{
			ConnectAsync(endpoint, this.Connected, state);
		}

		//-----------------------------------------------------------

		private static void ConnectAsync_Completed(object sender, SocketAsyncEventArgs e)
		{
			// These args serve only connects, so any other LastOperation is unexpected.
			if (e.LastOperation != SocketAsyncOperation.Connect) {
				throw new InvalidOperationException();
			}
			var st = (AsyncSocketToken<AsyncClientSocket, AsyncSocketConnected>)e.UserToken;
			// Handler and state are taken out and cleared before the completion runs, so a handler
			// that starts another connect can store fresh values without them being wiped.
			var h = st.Handler;
			st.Handler = null;
			var s = st.UserState;
			st.UserState = null;
			var ascs = st.Socket;
			// st.Socket が null であることは避けられない。
			if (ascs != null) {
				ascs.CompleteConnect(e.SocketError, e.ConnectSocket, e.RemoteEndPoint, h, s);
			}
		}

		private void CompleteConnect(SocketError error, Socket connected, EndPoint endpoint, AsyncSocketConnected handler, object state)
		{
			if (error == SocketError.Success) {
				var stream = new AsyncStreamSocket(connected, endpoint);
				// The stream shares this socket, so finalizing this client must not close it.
				GC.SuppressFinalize(this);
				try {
					handler(this, error, stream, state);
				}
				catch (Exception) {
					// A throwing handler is treated as fatal: both the new stream and this client
					// are closed, and the exception is dropped.
					stream.Destroy();
					stream.Dispose();
					Close();
				}
			}
			else {
				// On failure the handler still runs, with a null stream, and the client is closed
				// whether or not the handler throws.
				try {
					handler(this, error, null, state);
				}
				catch (Exception) {
				}
				finally {
					Close();
				}
			}
		}
	}
}
