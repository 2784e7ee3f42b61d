/*
 * Wraps a Socket with a lifecycle state (Open, Closed, Detached or Disposed) kept in an int and
 * changed only through Interlocked calls. The nested AsyncOperation runs one asynchronous call at
 * a time. Invoke claims a per-operation semaphore, stores the handler and context, and runs
 * PrepareImpl and then InitiateImpl. It then repeats CompleteImpl for as long as NeedCompletion
 * comes back. When a subclass reports a result through CallbackHandler, the semaphore is released
 * before the user handler runs, so the handler can start the next operation. Handler exceptions go
 * to the static UnhandledException event, which by default disposes the socket.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Asynchrony.Net.Sockets
{
	public abstract class AsyncSocket : AsyncSocketBase, IEquatable<AsyncSocket>
	{
		protected readonly Socket
			socket;

		public AsyncSocketClosed
			Closed;

		private enum State
		{
			Detached = 0,
			Open = 1,
			Closed = 2,
			Disposed = 3
		}

		/// <summary>
		/// Starts Open. It is an int rather than a State so that Interlocked can compare and swap
		/// it.
		/// </summary>
		private int state = (int)State.Open;

		public static event UnhandledSocketExceptionHandler UnhandledException;

		protected static void FireUnhandledException(AsyncSocket socket, Exception ex)
		{
			// Starts true, so the socket is disposed when there is no subscriber. A subscriber can
			// set it false through the ref parameter to keep the socket. Exceptions thrown by
			// subscribers are swallowed.
			bool captured = true;

			try
			{
				var handler = UnhandledException;
				if (handler != null)
				{
					handler(socket, ex, ref captured);
				}
			}
			catch (Exception)
			{
			}

			if (captured)
			{
				socket.DisposeWithoutException();
			}
		}

		/// <summary>
		/// Invoke calls Complete only on NeedCompletion, and Complete keeps calling CompleteImpl
		/// until it gets Pending or Fin.
		/// </summary>
		protected enum AsyncResult { NeedCompletion, Pending, Fin }

		protected abstract class AsyncOperation<TOwner, TArgs, TResult, THandler>
			where TOwner : AsyncSocket
			where THandler : class
		{
			protected readonly TOwner
				owner;

			/// <summary>
			/// 0 when free and 1 while an operation is running. It is set by
			/// InitiateOperationOrThrow and cleared by TryCompleteOperation.
			/// </summary>
			private int
				SEM;

			private THandler
				userHandler;

			private object
				userContext;

			protected abstract void PrepareImpl(TArgs args);

			protected abstract AsyncResult InitiateImpl(object context);

			protected abstract AsyncResult CompleteImpl();

			protected abstract void CallbackHandlerImpl(TResult result, THandler handler, object context);

			protected AsyncOperation(TOwner owner)
			{
				this.owner = owner;
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void Invoke(TArgs args, THandler handler, object context)
			{
				var result = Initiate(args, handler, context);

				if (result == AsyncResult.NeedCompletion)
				{
					Complete();
				}
			}

			AsyncResult Initiate(TArgs args, THandler handler, object context)
			{
				// The claim comes before the handler is stored. A second Invoke during a running
				// operation therefore throws without overwriting that operation's handler and
				// context.
				owner.InitiateOperationOrThrow(ref SEM);

				userHandler = handler;
				userContext = context;

				try
				{
					PrepareImpl(args);
					return InitiateImpl(context);
				}
				catch
				{
					// If preparing or initiating throws, the stored values are cleared and the
					// semaphore is released, so the operation can be invoked again before the
					// exception is rethrown.
					userHandler = default(THandler);
					userContext = null;

					owner.TryCompleteOperation(ref SEM);
					throw;
				}
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public AsyncResult Continue(object context)
			{
				// Reruns only InitiateImpl. It does not claim the semaphore or replace the stored
				// handler, so it relies on an operation already being under way.
				return InitiateImpl(context);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public AsyncResult Complete()
			{
				AsyncResult io;
				do
				{
					io = CompleteImpl();
				}
				while (io == AsyncResult.NeedCompletion);
				return io;
			}

			protected void CallbackHandler(TResult result)
			{
				// Both values are taken and cleared before the semaphore is released. A handler
				// that starts a new operation then stores its own values without them being wiped
				// afterwards. If the semaphore was not held, TryCompleteOperation throws and no
				// handler runs.
				var handler = Exchange(ref userHandler, default(THandler));
				var context = Exchange(ref userContext, null);

				owner.TryCompleteOperation(ref SEM);
				try
				{
					CallbackHandlerImpl(result, handler, context);
				}
				catch (Exception ex)
				{
					FireUnhandledException(owner, ex);
				}
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected internal AsyncSocket(Socket socket)
		{
			if (socket == null)
			{
				throw new ArgumentNullException();
			}
			this.socket = socket;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected internal AsyncSocket()
		{
			// Creates an IPv4 TCP stream socket.
			this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		}

		public bool Equals(AsyncSocket other)
		{
			// Equality and the hash code come from the wrapped Socket, so two wrappers around the
			// same Socket compare equal.
			return socket.Equals(other.socket);
		}

		public override bool Equals(object obj)
		{
			if (!(obj is AsyncSocket))
			{
				return false;
			}

			return Equals((AsyncSocket)obj);
		}

		public override int GetHashCode()
		{
			return socket.GetHashCode();
		}

		protected override void DisposeImpl()
		{
			// An Open or Closed socket is disposed here; a Detached one belongs to another owner.
			if (CompareExchangeState(State.Disposed, State.Closed) || CompareExchangeState(State.Disposed, State.Open))
			{
				socket.DisposeWithoutException();
			}
		}

		protected string LocalEndPointText
		{
			get
			{
				// Gives "(free)" when the socket is not bound and "(?)" if reading the endpoint
				// throws, so ToString never fails here.
				try
				{
					if (socket.IsBound)
					{
						return socket.LocalEndPoint.ToString();
					}
					else
					{
						return "(free)";
					}
				}
				catch
				{
					return "(?)";
				}
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected internal void Detach()
		{
			// Allowed only from Open; any other state throws and names the state it found. Once
			// detached, DisposeImpl leaves the socket alone and the option and IOControl calls do
			// nothing.
			CompareExchangeStateOrThrow(State.Detached, State.Open);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected static T Exchange<T>(ref T place, T value = default(T))
		{
			// A plain swap that returns the old value, not an atomic one.
			var orig = place;
			place = value;
			return orig;
		}

		/// <summary>
		///   Closes the socket.
		/// </summary>
		/// <param name="userInfo">
		///   Additional user information to supply to the event handler.
		/// </param>
		/// <param name="timeout">
		///   If specified, waits for a certain amount of milliseconds before blocking calls aborted.
		///   Arguments like number &lt;= 0 means that no delay required.
		/// </param>
		/// <exception cref="SocketException">
		///   When a socket error occurred.
		/// </exception>
		/// <seealso cref="Socket.Close()"/>
		public void Close(object userInfo, int? timeout = null)
		{
			// Only the caller that moves Open to Closed goes on. Repeat calls, and Detached or
			// Disposed sockets, return at once.
			if (!CompareExchangeState(State.Closed, State.Open))
			{
				return;
			}

			try
			{
				if (timeout != null)
				{
					socket.Close(timeout.Value);
				}
				else
				{
					socket.Close();
				}
			}
			finally
			{
				// This runs in finally, so the handler fires even if socket.Close throws. Taking
				// it with Interlocked.Exchange fires it at most once.
				var closed = Interlocked.Exchange(ref Closed, null);
				if (closed != null)
				{
					try
					{
						closed(this, userInfo);
					}
					catch (Exception e)
					{
						FireUnhandledException(this, e);
					}
				}
			}
		}

		public void CloseWithoutException(object userInfo, int? timeout = null)
		{
			try
			{
				// Every exception from Close is swallowed, including any that escapes the Closed
				// handler path.
				Close(userInfo, timeout);
			}
			catch
			{
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void CloseAndDispose(object userInfo)
		{
			// Closing first raises Closed and moves the state to Closed before Dispose runs.
			CloseWithoutException(userInfo);
			Dispose();
		}

		public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, int value)
		{
			// Skipped silently when Detached. Every other state, including Closed and Disposed,
			// passes the call through to the socket.
			if (state == (int)State.Detached)
			{
				return;
			}
			socket.SetSocketOption(level, name, value);
		}

		public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, bool value)
		{
			if (state == (int)State.Detached)
			{
				return;
			}
			socket.SetSocketOption(level, name, value);
		}

		public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, byte[] value)
		{
			if (state == (int)State.Detached)
			{
				return;
			}
			socket.SetSocketOption(level, name, value);
		}

		public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, LingerOption value)
		{
			if (state == (int)State.Detached)
			{
				return;
			}
			socket.SetSocketOption(level, name, value);
		}

		public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, MulticastOption value)
		{
			if (state == (int)State.Detached)
			{
				return;
			}
			socket.SetSocketOption(level, name, value);
		}

		public void IOControl(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue)
		{
			if (state == (int)State.Detached)
			{
				return;
			}
			socket.IOControl(ioControlCode, optionInValue, optionOutValue);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		bool CompareExchangeState(State value, State comparand)
		{
			// True only if state held comparand and was replaced by value.
			return (int)comparand == Interlocked.CompareExchange(ref state, (int)value, (int)comparand);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		bool CompareExchangeState(State value, State comparand, out State presented)
		{
			presented = (State)Interlocked.CompareExchange(ref state, (int)value, (int)comparand);
			return presented == comparand;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void CompareExchangeStateOrThrow(State value, State comparand)
		{
			State presented;
			if (!CompareExchangeState(value, comparand, out presented))
			{
				throw new InvalidOperationException("Invalid Socket State: " + presented);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		State ExchangeState(State value)
		{
			return (State)Interlocked.Exchange(ref state, (int)value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		bool ExchangeState(State value, State expected)
		{
			return ExchangeState(value) == expected;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected internal bool TryInitiateOperation(ref int semaphore)
		{
			if (state != (int)State.Open)
			{
				return false;
			}
			// Example: with the socket Open and the semaphore at 0, it becomes 1 and the call
			// returns true. If the semaphore is already 1, it returns false.
			return Interlocked.CompareExchange(ref semaphore, 1, 0) == 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected internal void InitiateOperationOrThrow(ref int semaphore)
		{
			State curr;
			// The state is read once into curr. When curr is Open but the semaphore is taken, the
			// InvalidOperationException reports Open.
			if ((curr = (State)state) != State.Open || Interlocked.CompareExchange(ref semaphore, 1, 0) != 0)
			{
				if (curr == State.Disposed)
				{
					throw new ObjectDisposedException(ToString());
				}

				throw new InvalidOperationException(
					string.Format("Invalid Socket State: {0} ({1})", curr, this));
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected internal bool TryCompleteOperation(ref int semaphore)
		{
			// Always resets the semaphore to 0 and throws if it was not 1. The return value tells
			// the caller whether the socket is still Open.
			if (Interlocked.Exchange(ref semaphore, 0) != 1)
			{
				throw new InvalidOperationException();
			}

			return state == (int)State.Open;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected internal void CompleteOperationOrThrow(ref int semaphore)
		{
			State curr;
			// Because of the short-circuit, when the state is not Open the semaphore is left
			// unchanged and the call throws.
			if ((curr = (State)state) != State.Open || Interlocked.Exchange(ref semaphore, 0) != 1)
			{
				if (curr == State.Disposed)
				{
					throw new ObjectDisposedException(ToString());
				}

				throw new InvalidOperationException(
					string.Format("Invalid Socket State: {0} ({1})", curr, this));
			}
		}
	}
}
