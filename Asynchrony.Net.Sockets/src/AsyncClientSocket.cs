using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
namespace Asynchrony.Net.Sockets
{
	/// <summary>
	///   Represents an asynchronous client socket.
	/// </summary>
	public abstract class AsyncClientSocket : AsyncSocket
	{
		#region AsyncConnect

		/// <summary>
		/// One operation object per socket, so only one connect can be in flight; a second call
		/// throws until the callback releases it.
		/// </summary>
		private readonly AsyncConnectOperation
			connect;

		private struct AsyncConnectArgs
		{
			public EndPoint endpoint;
		}

		private struct AsyncConnectResult
		{
			public SocketError error;
			public AsyncStreamSocket stream;
		}

		private sealed class AsyncConnectOperation :
			        AsyncOperation<AsyncClientSocket, AsyncConnectArgs, AsyncConnectResult, AsyncSocketConnected>
		{
			/// <summary>
			/// Cached once so each completion passes the same delegate instead of allocating a new
			/// one per connect.
			/// </summary>
			private static AsyncSocketConnected TRAMPOLINE = Trampoline;

			/// <summary>
			/// Routes the platform completion back into the operation passed as state, which
			/// releases the semaphore before the user handler runs.
			/// </summary>
			private static void Trampoline(AsyncClientSocket socket, SocketError result,
			                               AsyncStreamSocket stream, object state)
			{
				((AsyncConnectOperation)state)
					.CallbackHandler(new AsyncConnectResult { error = result, stream = stream });
			}

			public AsyncConnectOperation(AsyncClientSocket owner) : base(owner)
			{
			}

			protected override void PrepareImpl(AsyncConnectArgs args)
			{
				owner.PrepareAsyncConnectImpl(args.endpoint);
			}

			protected override AsyncResult InitiateImpl(object context)
			{
				return owner.InitiateAsyncConnectImpl(context);
			}

			protected override AsyncResult CompleteImpl()
			{
				// Passes this operation as state so the trampoline can find it again.
				return owner.CompleteAsyncConnectImpl(TRAMPOLINE, this);
			}

			protected override void CallbackHandlerImpl(AsyncConnectResult result,
			                                            AsyncSocketConnected handler, object context)
			{
				handler.Invoke(owner, result.error, result.stream, context);
			}
		}

		/// <summary>
		/// Runs after the semaphore is taken; an exception here releases it and reaches the caller.
		/// </summary>
		protected abstract void PrepareAsyncConnectImpl(EndPoint endpoint);

		protected abstract AsyncResult InitiateAsyncConnectImpl(object context);

		/// <summary>
		/// May return NeedCompletion repeatedly; Complete keeps calling it until it returns Pending
		/// or Fin.
		/// </summary>
		protected abstract AsyncResult CompleteAsyncConnectImpl(AsyncSocketConnected handler, object state);

		/// <summary>
		/// Public field rather than event; cleared on dispose so handlers do not keep the socket
		/// alive.
		/// </summary>
		public AsyncSocketConnected
			Connected;

		/// <summary>
		///   Starts an asynchronous connection to a remote endpoint.
		/// </summary>
		/// <param name="endpoint">
		///   The remote endpoint to establish the connection.
		/// </param>
		/// <param name="handler">
		///   The event-handler to receive the connection result.
		/// </param>
		/// <param name="state">
		///   An opaque object that will be associated with the completion invoke and supplied to the
		///   complete-handler and event-handler.
		/// </param>
		/// <exception cref="ObjectDisposedException">
		///   If the socket has been already closed.
		/// </exception>
		/// <exception cref="InvalidOperationException">
		///   If an asynchronous operation in progress.
		/// </exception>
		/// <exception cref="ArgumentException">
		///   If the socket is already connected to a remote endpoint.
		/// </exception>
		/// <exception cref="SocketException">
		///   If an OS-level error occurred while preparing for an asynchronous operation.
		///   If <paramref name="endpoint"/> is <see langword="null"/> or not suitable for the socket.
		/// </exception>
		/// <see cref="AsyncSocketConnected"/>
		/// <see cref="Connected"/>
		/// <see cref="AsyncClientSocket"/>
		public void ConnectAsync(EndPoint endpoint, AsyncSocketConnected handler, object state)
		{
			InvokeAsyncConnect(endpoint, handler, state);
		}

		/// <summary>
		///   Invokes the <see cref="ConnectAsync(EndPoint, AsyncSocketConnected, object)"/> method internally
		///   with the <see cref="Connected"/> event as the handler.
		/// </summary>
		/// <param name="endpoint">
		///   The remote endpoint to establish the connection.
		/// </param>
		/// <param name="state">
		///   An opaque object that will be associated with the completion invoke and supplied to the
		///   complete-handler and event-handler.
		/// </param>
		/// <exception cref="ObjectDisposedException">
		///   If the socket has been already closed.
		/// </exception>
		/// <exception cref="InvalidOperationException">
		///   If an asynchronous operation in progress.
		/// </exception>
		/// <exception cref="ArgumentException">
		///   If the socket is already connected to a remote endpoint.
		/// </exception>
		/// <exception cref="SocketException">
		///   If an OS-level error occurred while preparing for an asynchronous operation.
		///   If <paramref name="endpoint"/> is <see langword="null"/> or not suitable for the socket.
		/// </exception>
		/// <see cref="AsyncSocketConnected"/>
		/// <see cref="Connected"/>
		/// <see cref="AsyncClientSocket"/>
		public void ConnectAsync(EndPoint endpoint, object state)
		{
			// Reads Connected at call time; a handler attached later is not used for this connect.
			InvokeAsyncConnect(endpoint, Connected, state);
		}

		private void InvokeAsyncConnect(EndPoint endpoint, AsyncSocketConnected handler, object state)
		{
			connect.Invoke(new AsyncConnectArgs { endpoint = endpoint }, handler, state);
		}

		/// <summary>
		/// For subclasses to finish a connect from their own completion path.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected AsyncResult CompleteAsyncConnect()
		{
			return connect.Complete();
		}

		#endregion

		protected override void DisposeImpl()
		{
			// Cleared before the base dispose so no new connect can pick it up after the socket is
			// gone.
			Connected = null;
			base.DisposeImpl();
		}

		public override string ToString()
		{
			// "C/" marks a client in logs and exception messages; the endpoint text falls back to
			// "(free)" or "(?)".
			return string.Format("C/{0}", LocalEndPointText);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public AsyncClientSocket()
		{
			// Built in the constructor after the base socket exists, since operations use the
			// owner's state.
			connect = new AsyncConnectOperation(this);
		}
	}
}
