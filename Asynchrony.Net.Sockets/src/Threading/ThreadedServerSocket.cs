/*
 * Turns the blocking Accept of the base class's socket into an asynchronous accept, using one
 * background thread started by the constructor and woken through an AutoResetEvent. The thread
 * stores the accepted socket or error in fields, frees the busy slot and calls
 * CompleteAsyncAccept, whose Impl wraps the socket in a ThreadedStreamSocket for the handler.
 * Disposing sets exit and signals, so the waiting thread leaves its loop.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace Asynchrony.Net.Sockets.Threading
{
  #region ThreadedServerSocket : AsyncServerSocket

  public class ThreadedServerSocket : AsyncServerSocket
  {
    private readonly Thread thread;
    private volatile bool exit;

    private readonly AutoResetEvent signal = new AutoResetEvent(false);
    /// <summary>
    /// 0 when idle, 1 while an accept is requested or running; only one accept may be outstanding.
    /// </summary>
    private int accepting;

    private Socket accepted_socket;
    private SocketError accepted_error;

    public ThreadedServerSocket()
    {
      thread = new Thread(DoAccept) { Name = "ServerSocket:Accept", IsBackground = true };
      thread.Start();
    }

    protected override void DisposeImpl()
    {
      exit = true;
      signal.Set();

      base.DisposeImpl();
    }

    private void DoAccept()
    {
      for (;;)
      {
        if (!signal.WaitOne()) break;
        if (exit) break;

        accepted_socket = null;
        accepted_error = SocketError.Success;
        try
        {
          accepted_socket = socket.Accept();
        }
        catch (SocketException se)
        {
          accepted_error = se.SocketErrorCode;
        }
        catch
        {
          accepted_error = SocketError.SocketError;
        }
        finally
        {
          // Freed before CompleteAsyncAccept so the handler can start the next accept from its
          // callback without being refused as busy.
          Thread.VolatileWrite(ref accepting, 0);
        }

        CompleteAsyncAccept();
      }
    }

    protected override AsyncResult InitiateAsyncAcceptImpl(object context)
    {
      if (0 != Interlocked.CompareExchange(ref accepting, 1, 0))
      {
        throw new InvalidOperationException();
      }

      if (!socket.IsBound)
      {
        // Releases the slot before throwing, otherwise later accepts would be refused as busy.
        Thread.VolatileWrite(ref accepting, 0);
        throw new InvalidOperationException();
      }

      signal.Set();
      return AsyncResult.Pending;
    }

    protected override AsyncResult CompleteAsyncAcceptImpl(AsyncSocketAccepted handler, object state)
    {
      ThreadedStreamSocket accept = null;
      if (SocketError.Success == accepted_error)
      {
        try
        {
          accept = new ThreadedStreamSocket(accepted_socket, accepted_socket.RemoteEndPoint);
        }
        catch
        {
          accepted_error = SocketError.SocketError;
          accepted_socket.DisposeWithoutException();
        }
      }
      handler(this, accepted_error, accept, state);

      return AsyncResult.Fin;
    }
  }
  #endregion
}
