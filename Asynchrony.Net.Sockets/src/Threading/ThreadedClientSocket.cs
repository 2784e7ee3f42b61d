using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Asynchrony.Net.Sockets.Threading
{
  #region ThreadedClientSocket : AsyncClientSocket

  public sealed class ThreadedClientSocket : AsyncClientSocket
  {
    private EndPoint c_endpoint;

    private Socket c_socket;
    private SocketError c_error;

    public ThreadedClientSocket() { }

    protected override void DisposeImpl()
    {
      base.DisposeImpl();
    }

    #region Connect
    /// <summary>
    /// Only stores the endpoint; the connect itself starts in InitiateAsyncConnectImpl, which takes
    /// it back and clears the field.
    /// </summary>
    protected override void PrepareAsyncConnectImpl(EndPoint endpoint)
    {
      // We are only expecting binding work to be done and assigning an async callback
      // and not much more. i.e. consuming the endpoint argument here before return
      // does not breach the requirement.
      c_endpoint = endpoint;
    }

    protected override AsyncResult InitiateAsyncConnectImpl(object context)
    {
      // Exchange hands the endpoint to the thread and nulls the field, so a later connect must
      // call Prepare again.
      ThreadArgs arg = new ThreadArgs { socket = this, endpoint = Exchange(ref c_endpoint, null) };

      Thread thd = new Thread(DoConnect) { 
        Name = nameof(ThreadedClientSocket) + ":Connect", IsBackground = true 
      };

      thd.Start(arg);

      return AsyncResult.Pending;
    }

    private sealed class ThreadArgs
    {
      public ThreadedClientSocket socket;
      public EndPoint endpoint;
    }

    /// <summary>
    /// Runs on its own thread, always ends with CompleteAsyncConnect, and reports failures only
    /// through c_error.
    /// </summary>
    private static void DoConnect(object state)
    {
      ThreadArgs arg = (ThreadArgs)state;
      ThreadedClientSocket socket = arg.socket;
      EndPoint endp = arg.endpoint;

      // Drops the argument references so the ThreadArgs object holds nothing once the thread has
      // copied them.
      arg.socket = null;
      arg.endpoint = null;

      socket.c_socket = socket.socket;
      socket.c_error = SocketError.Success;

      try
      {
        var raw_socket = socket.socket;

        // give it 10 seconds, otherwise we will try to kill the socket.
        // the close would most likely result in this thread too to abort.
        Timer watchdog = new Timer(_ => 
        {
          try 
          {
            raw_socket.Close();
          }
          catch
          {
          }
        });

        using (watchdog)
        {
          // One-shot ten second timer; an infinite period means it never repeats.
          watchdog.Change(10000, Timeout.Infinite);
          try
          {
            raw_socket.Connect(endp);
          }
          finally
          {
            // Disarm before the timer is disposed, so a finished connect is not closed afterwards.
            watchdog.Change(Timeout.Infinite, Timeout.Infinite);
          }
        }
      }
      catch (SocketException se)
      {
        socket.c_error = se.SocketErrorCode;
      }
      catch (ObjectDisposedException)
      {
        // try to invoke AsyncClientSocket error
        socket.c_error = SocketError.Shutdown;
      }
      catch
      {
        // last resort.
        socket.c_error = SocketError.SocketError;
      }
      finally
      {
        socket.CompleteAsyncConnect();
      }
    }
    #endregion

    #region Connect Complete Impl
    /// <summary>
    /// On success the connected socket moves to a new stream socket and Detach is called; if that
    /// fails the stream socket is null and the error is SocketError.
    /// </summary>
    protected override AsyncResult CompleteAsyncConnectImpl(AsyncSocketConnected handler, object state)
    {
      ThreadedStreamSocket stream = null;
      if (SocketError.Success == c_error)
      {
        try
        {
          stream = new ThreadedStreamSocket(c_socket, c_socket.RemoteEndPoint);
          Detach();
        }
        catch
        {
          c_error = SocketError.SocketError;
        }
      }
      handler.Invoke(this, c_error, stream, state);

      return AsyncResult.Fin;
    }
    #endregion
  }
  #endregion
}
