using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Asynchrony.Net.Sockets
{
	/// <summary>
	///   Represents an asynchronous server socket.
	/// </summary>
	public abstract class AsyncServerSocket : AsyncSocket
	{
		#region AsyncAccept

		private struct AsyncAcceptResult
		{
			public SocketError error;
			public AsyncStreamSocket stream;
		}

		/// <summary>
		/// Accept takes no arguments, hence object args and the empty PrepareImpl.
		/// </summary>
		private sealed class AsyncAcceptOperation :
			        AsyncOperation<AsyncServerSocket, object, AsyncAcceptResult, AsyncSocketAccepted>
		{
			/// <summary>
			/// Cached delegate shared by every accept completion to avoid a per-call allocation.
			/// </summary>
			private static AsyncSocketAccepted TRAMPOLINE = Trampoline;

			private static void Trampoline(AsyncServerSocket socket, SocketError result,
			                               AsyncStreamSocket stream, object state)
			{
				((AsyncAcceptOperation)state)
					.CallbackHandler(new AsyncAcceptResult { error = result, stream = stream });
			}

			public AsyncAcceptOperation(AsyncServerSocket owner) : base(owner)
			{
			}

			protected override void PrepareImpl(object args)
			{
			}

			protected override AsyncResult InitiateImpl(object context)
			{
				return owner.InitiateAsyncAcceptImpl(context);
			}

			protected override AsyncResult CompleteImpl()
			{
				return owner.CompleteAsyncAcceptImpl(TRAMPOLINE, this);
			}

			protected override void CallbackHandlerImpl(AsyncAcceptResult result,
			                                            AsyncSocketAccepted handler, object context)
			{
				// A null handler throws here, which CallbackHandler routes to
				// FireUnhandledException.
				handler.Invoke(owner, result.error, result.stream, context);
			}
		}

		protected abstract AsyncResult InitiateAsyncAcceptImpl(object context);

		/// <summary>
		/// Repeated while it returns NeedCompletion, letting a synchronous accept loop without
		/// recursion.
		/// </summary>
		protected abstract AsyncResult CompleteAsyncAcceptImpl(AsyncSocketAccepted handler, object state);

		#endregion

		/// <summary>
		/// Socket buffer sizes in bytes: 32 KiB receive and 128 KiB send.
		/// </summary>
		private const int
			RECV_BUFFER_SIZE = 32768,
			SEND_BUFFER_SIZE = 131072;

		private readonly AsyncAcceptOperation
			accept;

		public AsyncSocketAccepted
			Accepted;

		protected override void DisposeImpl()
		{
			Accepted = null;
			base.DisposeImpl();
		}

		public override string ToString()
		{
			// "L/" marks a listening socket in logs and exception messages.
			return string.Format("L/{0}", LocalEndPointText);
		}

		public bool IsBound
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return socket.IsBound;
			}
		}

		/// <summary>
		/// Bind and Listen go straight to the socket and do not check this wrapper's state.
		/// </summary>
		public void Bind(EndPoint endpoint)
		{
			socket.Bind(endpoint);
		}

		/// <summary>
		/// Backlog of 10 pending connections unless the caller asks for more.
		/// </summary>
		public void Listen(int backlog = 10)
		{
			socket.Listen(backlog);
		}

		/// <summary>
		///   Starts accepting an incoming connection asynchronously.
		/// </summary>
		/// <param name="handler">
		///   The event-handler to receive the accept result.
		/// </param>
		/// <param name="state">
		///   An opaque object that will be associated with the completion invoke and supplied to the
		///   complete-handler and event-handler.
		/// </param>
		/// <exception cref="ObjectDisposedException">
		///   If the socket has been already closed.
		/// </exception>
		/// <exception cref="InvalidOperationException">
		///   <para>If an asynchronous operation in progress.</para>
		/// </exception>
		/// <see cref="AsyncSocketAccepted"/>
		/// <see cref="Accepted"/>
		/// <see cref="AsyncSocketBase"/>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AcceptAsync(AsyncSocketAccepted handler, object state)
		{
			InvokeAsyncAccept(handler, state);
		}

		/// <summary>
		///   Invokes the <see cref="AcceptAsync(AsyncSocketAccepted, object)"/> method internally
		///   with the <see cref="Accepted"/> event as the handler.
		/// </summary>
		/// <param name="state">
		///   An opaque object that will be associated with the completion invoke and supplied to the
		///   complete-handler and event-handler.
		/// </param>
		/// <exception cref="ObjectDisposedException">
		///   If the socket has been already closed.
		/// </exception>
		/// <exception cref="InvalidOperationException">
		///   <para>If an asynchronous operation in progress.</para>
		/// </exception>
		/// <see cref="AsyncSocketAccepted"/>
		/// <see cref="Accepted"/>
		/// <see cref="AsyncSocketBase"/>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AcceptAsync(object state)
		{
			// Reads Accepted at call time; only one accept may be outstanding, so re-arm it from
			// the handler.
			InvokeAsyncAccept(Accepted, state);
		}

		private void InvokeAsyncAccept(AsyncSocketAccepted handler, object state)
		{
			accept.Invoke(null, handler, state);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected AsyncResult CompleteAsyncAccept()
		{
			return accept.Complete();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public AsyncServerSocket()
		{
			// Set before binding so accepted sockets start with these buffer sizes.
			socket.ReceiveBufferSize = RECV_BUFFER_SIZE;
			socket.SendBufferSize = SEND_BUFFER_SIZE;
			// DontLinger makes close return at once instead of waiting for unsent data.
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);

			accept = new AsyncAcceptOperation(this);
		}
	}
}
