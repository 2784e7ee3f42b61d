/*
 * Base for the client, server and stream wrappers. It holds one Socket for the object's lifetime
 * and provides close, disposal, equality and option setting on it.
 */
using System;
using Asynchrony.Net.Sockets;
using System.Net.Sockets;

namespace Ixrodor.Net
{
	public delegate void AsyncSocketClosed(AsyncSocket socket);

	public abstract class AsyncSocket : AsyncSocketBase
	{
		// socketが null であることはない
		protected readonly Socket socket;

		public AsyncSocketClosed Closed;

		protected internal AsyncSocket(Socket socket)
		{
			if (socket == null) {
				throw new ArgumentNullException();
			}
			this.socket = socket;
		}

		protected internal AsyncSocket()
		{
			// Subclasses built without a socket get a new IPv4 TCP stream socket.
			this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		}

		public override bool Equals(object obj)
		{
			if (obj == null) {
				return false;
			}
			if (!(obj is AsyncSocket)) {
				return false;
			}
			// Equality and hash follow the wrapped Socket, so two wrappers over the same Socket
			// compare equal whatever their subclass.
			return this.socket.Equals(((AsyncSocket)obj).socket);
		}

		public override int GetHashCode()
		{
			return this.socket.GetHashCode();
		}

		protected override void DisposeImpl()
		{
			this.socket.DisposeWithoutException();
			this.Closed = null;
		}

		/// <summary>
		/// このソケットをクローズします。クローズに付随して生じる例外は捕捉され、抑止されます。
		/// </summary>
		public void Close()
		{
			try {
				this.socket.Close();
			}
			catch {
			}

			// Subscribers run after the socket is closed, on every call, including repeated ones.
			if (Closed != null) {
				try {
					Closed(this);
				}
				catch (Exception) {
				}
			}
		}

		/// <summary>
		/// Close() して Dispose() します。
		/// </summary>
		public void CloseAndDispose()
		{
			// Close runs first so that Closed subscribers are notified before DisposeImpl clears
			// them.
			Close();
			base.Dispose();
		}

		/// <summary>
		/// ソケットオプションを設定する。
		/// </summary>
		public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, int value)
		{
			this.socket.SetSocketOption(level, name, value);
		}
	}
}
