/*
 * Listens on an IPv4 TCP socket and accepts one connection per AcceptAsync call. Each accepted
 * socket is passed to a callback, wrapped as an AsyncStreamSocket. Bind and Listen must be called
 * before the first accept. One SocketAsyncEventArgs is reused for every accept, so only one accept
 * may be pending at a time. The result reaches CompleteAccept in one of two ways: directly, when
 * the accept finishes synchronously, or through the static AcceptAsync_Completed callback.
 */
using System;
using Asynchrony.Net.Sockets;
using System.Net.Sockets;
using System.Net;

namespace Ixrodor.Net
{
	public delegate void AsyncSocketAccepted(AsyncServerSocket socket, SocketError result, AsyncStreamSocket stream, object state);
	
	public sealed class AsyncServerSocket : AsyncSocket
	{
		/// <summary>
		/// Shared by all accepts; its token links the static callback back to this listener.
		/// </summary>
		private readonly SocketAsyncEventArgs args;

		public AsyncSocketAccepted Accepted;

		public AsyncServerSocket()
		{
			args = new SocketAsyncEventArgs();
			args.UserToken = new AsyncSocketToken<AsyncServerSocket, AsyncSocketAccepted>(this);
			args.Completed += new EventHandler<SocketAsyncEventArgs>(AcceptAsync_Completed);
		}

		protected override void DisposeImpl()
		{
			args.Completed -= new EventHandler<SocketAsyncEventArgs>(AcceptAsync_Completed);
			((AsyncSocketToken<AsyncServerSocket, AsyncSocketAccepted>)args.UserToken).Clear();
			args.UserToken = null;

			args.DisposeWithoutException();

			Accepted = null;
			base.DisposeImpl();
		}


		public void Bind(EndPoint endpoint)
		{
			socket.Bind(endpoint);
		}

		/// <summary>
		/// backlog is passed as is to Socket.Listen as the pending-connection queue length.
		/// </summary>
		public void Listen(int backlog = 10)
		{
			socket.Listen(backlog);
		}

		/// <summary>
		/// 接続を受け入れます。
		/// </summary>
		public void AcceptAsync(AsyncSocketAccepted handler, object state = null)
		{
			var st = (AsyncSocketToken<AsyncServerSocket, AsyncSocketAccepted>)args.UserToken;
			st.Handler = handler;
			st.UserState = state;
			// Reset so the framework creates a new socket for this connection instead of reusing
			// the one handed out by the previous accept.
			args.AcceptSocket = null;

			// A false return means the accept finished synchronously and Completed will not be
			// raised, so the result is handled here.
			if (!socket.AcceptAsync(args)) {
				// not pending
				st.Handler = null;
				st.UserState = null;
				CompleteAccept(args.SocketError, args.AcceptSocket, args.RemoteEndPoint, handler, state);
			}
		}

		/// <summary>
		/// 接続を受け入れます。・ステートレス
		/// </summary>
		public void AcceptAsync(object state = null)
		{
			AcceptAsync(this.Accepted, state);
		}

		//-----------------------------------------------------------

		private static void AcceptAsync_Completed(object sender, SocketAsyncEventArgs e)
		{
			if (e.LastOperation != SocketAsyncOperation.Accept) {
				throw new InvalidOperationException();
			}
			// The accepted socket is read before AcceptSocket is reset to null for the next
			// accept.
			var incoming = e.AcceptSocket;
			var st = (AsyncSocketToken<AsyncServerSocket, AsyncSocketAccepted>)e.UserToken;
			var h = st.Handler;
			var s = st.UserState;
			e.AcceptSocket = null;
			st.Handler = null;
			st.UserState = null;
			AsyncServerSocket server = st.Socket;
			// st.Socket が null であることは避けられない。
			if (server != null) {
				server.CompleteAccept(e.SocketError, incoming, e.RemoteEndPoint, h, s);
			}
		}

		private void CompleteAccept(SocketError error, Socket incoming, EndPoint endpoint, AsyncSocketAccepted handler, object state)
		{
			// 成功では、受け入れた接続を handler に渡す
			if (error == SocketError.Success) {
				var stream = new AsyncStreamSocket(incoming, endpoint);
				try {
					handler(this, error, stream, state);
				}
				catch (Exception) {
					// A throwing handler closes both the accepted stream and this listener, so no
					// further accepts follow.
					stream.Destroy();
					stream.Dispose();
					Close();
				}
			}
			else {
				// On failure the listener is closed only if the handler throws; otherwise it stays
				// open, and the handler may call AcceptAsync again.
				try {
					handler(this, error, null, state);
				}
				catch (Exception) {
					Close();
				}
			}
		}
	}
}
