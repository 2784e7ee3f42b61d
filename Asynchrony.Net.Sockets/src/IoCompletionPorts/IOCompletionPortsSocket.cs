using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Asynchrony.Net.Sockets.IoCompletionPorts
{
  sealed class Factory : AsyncSocketFactory
  {
    public override AsyncClientSocket CreateClientSocket() 
    {
      return new IocpClientSocket();
    }

    public override AsyncServerSocket CreateServerSocket() 
    {
      return new IocpServerSocket();
    }
  }

  public sealed class IocpClientSocket : AsyncClientSocket, IocpSocket
  {
    #region Timeout Manager
    /// <summary>
    /// Shared by every IOCP client socket; each connect starts with a 5000 ms timeout that
    /// AsyncConnectTimeout can change.
    /// </summary>
    private static TimeoutQueue<IocpClientSocket> ConnectTimeoutQueue =
      new TimeoutQueue<IocpClientSocket>(5000, 
        "Connect", ConnectTimeoutQueue_OnTimeout);

    public static int AsyncConnectTimeout
    {
      get { return ConnectTimeoutQueue.TimeoutMilliseconds; }
      set { ConnectTimeoutQueue.TimeoutMilliseconds = value; }
    }

    /// <summary>
    /// A timed-out connect is ended by closing the socket, which completes the pending ConnectAsync
    /// with an error.
    /// </summary>
    private static void ConnectTimeoutQueue_OnTimeout(IocpClientSocket item, object userToken)
    {
      item.CloseWithoutException(userToken);
    }
    #endregion

    // Connect 用的 Overlapped 连结点
    private readonly LinkedListNode<TimeoutNode<IocpClientSocket>> c_timeout;
    private readonly IocpSocketArgs<IocpClientSocket, AsyncSocketConnected> c_args;
    
    public IocpClientSocket()
    {
      c_args = new IocpSocketArgs<IocpClientSocket, AsyncSocketConnected>(this);
      c_timeout = TimeoutNode.Create(this);
    }

    protected override void DisposeImpl()
    {
      base.DisposeImpl();
      c_args.DisposeWithoutException();
    }

    /// <summary>
    /// Only a connect finished on this socket's own args is handled; other operations are ignored.
    /// </summary>
    void IocpSocket.OnCompleted(SocketAsyncEventArgs e)
    {
      if (e.LastOperation == SocketAsyncOperation.Connect && e == c_args)
      {
        CompleteAsyncConnect();
        return;
      }
    }

    #region Connect
    protected override void PrepareAsyncConnectImpl(EndPoint endpoint)
    {
      c_args.RemoteEndPoint = endpoint;
    }

    protected override AsyncResult InitiateAsyncConnectImpl(object context)
    {
      // The socket goes on the timeout queue together with the start of the connect. A false
      // return from ConnectAsync means it finished at once, so NeedCompletion asks for the
      // completion step to run directly.
      return ConnectTimeoutQueue.EnqueueAtomically(c_timeout, context, () => {
        return socket.ConnectAsync(c_args) ? AsyncResult.Pending : AsyncResult.NeedCompletion;
      });
    }
    #endregion

    #region Connect Complete Impl
    protected override AsyncResult CompleteAsyncConnectImpl(AsyncSocketConnected handler, object state)
    {
      var args = c_args;

      // Leave the queue first; after a timeout the socket error comes from the close, so TimedOut
      // is reported instead.
      ConnectTimeoutQueue.RemoveAsync(c_timeout);
      SocketError code = c_timeout.Value.IsTimedOut ? SocketError.TimedOut : args.SocketError;
      var handle = args.ConnectSocket;
      // The endpoint is popped and the token cleared, so the args can be reused for the next
      // connect.
      var endpoint = args.PopRemoteEndPoint();
      args.Clear();

      IocpStreamSocket stream = null;
      if (SocketError.Success == code)
      {
        // At this point the socket handle is binded to the I/O completion port.
        // Call the constructor and if this step fails sink the error as
        // SocketError.SocketError
        try
        {
          stream = new IocpStreamSocket(handle, endpoint);
          // The stream socket owns the connected socket now, so disposing this client leaves it.
          Detach();
        }
        catch
        {
          code = SocketError.SocketError;
          // On failure the connected handle is closed, since no stream socket owns it.
          handle.DisposeWithoutException();
        }
      }
      handler(this, code, stream, state);

      return AsyncResult.Fin;
    }
    #endregion
  }

  // 我们可以利用几种办法传递参数,然后直接调用OnCompleted. Socket对象会根据LastOperation选择调哪种IOCP回调.
  class IocpSocketArgs<TSocket, THandler> : SocketAsyncEventArgs where TSocket : AsyncSocket, IocpSocket where THandler : class
  {
    public readonly TSocket Socket;  

    // Only used for stream socket, so far.
    public int ExpectedSize;
    public int TransferredSize;  
  
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IocpSocketArgs(TSocket owner)
    {
      Socket = owner;
    }

    protected override void OnCompleted(SocketAsyncEventArgs e)
    {
      CompleteSynchronously();
    }

    /// <summary>Call AsyncSocket.OnCompleted(IocpArgs) function which will signal the AsyncCompleteCallback for IOCP</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void CompleteSynchronously()
    {
      // forwarding to Socket implemented interface method...
      Socket?.OnCompleted(this);
    }

    // Use this only after handler has cleaned up the user data. ASAP.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear()
    {
      // AcceptSocket is left for the handler to pop, otherwise the handle would be lost.
      this.UserToken = null;
    }

    /// <summary>
    /// Takes the accepted socket and clears the slot, so the args no longer hold it when they are
    /// reused.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Socket PopAcceptSocket()
    {
      var socket = this.AcceptSocket;
      this.AcceptSocket = null;
      return socket;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public EndPoint PopRemoteEndPoint()
    {
      var remote = this.RemoteEndPoint;
      this.RemoteEndPoint = null;
      return remote;
    }
  }


  /// <summary>Provides an IOCP (I/O Completion Ports) socket for asynchronous I/O</summary>
  public sealed class IocpServerSocket : AsyncServerSocket, IocpSocket
  {
    private readonly IocpSocketArgs<IocpServerSocket, AsyncSocketAccepted> a_args;

    public IocpServerSocket()
    {
      a_args = new IocpSocketArgs<IocpServerSocket, AsyncSocketAccepted>(this);
    }

    protected override void DisposeImpl()
    {
      base.DisposeImpl();
      a_args.DisposeWithoutException();
    }

    // 这是IOCP操作的全局回调
    // 利用SocketAsyncEventArgs的特性.
    void IocpSocket.OnCompleted(SocketAsyncEventArgs e)
    {
      if (e.LastOperation == SocketAsyncOperation.Accept && e == a_args)
      {
        CompleteAsyncAccept();
        return;
      }
    }

    protected override AsyncResult InitiateAsyncAcceptImpl(object context)
    {
      // 给它设定NULL然后socket会让系统分配
      a_args.AcceptSocket = null;

      if (!socket.AcceptAsync(a_args))
      {
        return AsyncResult.NeedCompletion;  // NeedCompletion 表示需要模拟接受处理激活回调(CompleteAsyncAccept).
      }

      return AsyncResult.Pending;
    }

    protected override AsyncResult CompleteAsyncAcceptImpl(AsyncSocketAccepted handler, object state)
    {
      var notice = a_args;
      var error = notice.SocketError;
      // The accepted handle is popped before the error check, so the args never keep it.
      var handle = notice.PopAcceptSocket();
      var endpoint = notice.PopRemoteEndPoint();
      notice.Clear();

      IocpStreamSocket accepting = null;  
      if (SocketError.Success == error)
      {
        // At this point the socket handle is binded to the I/O completion port.
        // Call the constructor and if this step fails sink the error as
        // SocketError.SocketError
        try
        {
          accepting = new IocpStreamSocket(handle, endpoint);
        }
        catch
        {
          error = SocketError.SocketError;
          handle.DisposeWithoutException();
        }
      }

      handler(this, error, accepting, state);

      return AsyncResult.Fin;
    }
  }
}
