/*
 * Runs blocking receive and send calls for one connected socket on two dedicated background
 * threads, one per direction, so the base stream socket can treat them as asynchronous operations.
 * Each worker keeps a busy flag that allows one operation in flight, an AutoResetEvent that wakes
 * its thread, and argument fields written by the caller before the wake. The worker thread does
 * the I/O, stores the error and byte count in the owner's r_ or s_ fields, clears the busy flag
 * and calls the owner's completion method, whose Impl hands those results to the handler.
 * Disconnect runs inline on the caller's thread instead.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;

namespace Asynchrony.Net.Sockets.Threading
{
  public sealed class ThreadedStreamSocket : AsyncStreamSocket
  {
    #region RecvWorker
    /// <summary>
    /// Owns the receive thread; PrepareReceiveAsyncImpl calls Prepare to claim the slot and store
    /// arguments, then InitiateAsyncReceiveImpl calls Execute to wake the thread.
    /// </summary>
    private sealed class RecvWorker : IDisposable
    {
      private readonly ThreadedStreamSocket owner;
      private readonly Thread thread;
      private volatile bool exit;

      private readonly AutoResetEvent signal = new AutoResetEvent(false);
      /// <summary>
      /// 0 when idle, 1 from a successful Prepare until the receive finishes; a second Prepare in
      /// between throws InvalidOperationException.
      /// </summary>
      private int receiving;

      /// <summary>
      /// Null means take whatever one Receive returns, up to the buffer length; a value means loop
      /// until that many bytes arrive.
      /// </summary>
      private int? argSize;
      private SocketFlags argFlags;

      public RecvWorker(ThreadedStreamSocket owner)
      {
        this.owner = owner;
        thread = new Thread(DoRecv) { 
          Name = "StreamSocket:Recv:" + owner.remote?.ToString(), 
          Priority = ThreadPriority.AboveNormal, 
          IsBackground = true 
        };
        thread.Start();
      }

      public void Dispose()
      {
        signal.Dispose();
        GC.SuppressFinalize(this);
      }

      public void ShutdownAsync()
      {
        exit = true;
        signal.Set();
      }

      private void DoRecv()
      {
        for (;;)
        {
          if (!signal.WaitOne()) break;
          // Checked after each wake, because ShutdownAsync uses the same event to end the loop.
          if (exit) break;

          Recv(argSize, argFlags);
        }
      }

      private void Recv(int? size, SocketFlags flags)
      {
        var error = SocketError.Success;
        var iosize = 0;
        try
        {
          var buf = owner.buf;

          // Try not to use Available property. At enterprise, available bytes can fail
          // even if there is data in pipe.

          // no size, no max, get anything from the wire
          if (null == size)
          {
            iosize = owner.socket.Receive(buf, 0, buf.Length, flags, out error);
          }
          else
          {
            var bytesToTransfer = size.Value;
            // Example: size 100, first Receive gives 60 so iosize is 60 and 40 remain, read into
            // buf at offset 60; a second read of 40 ends the loop. A read of 0, from a closed peer
            // or an error reported through the out parameter, stops early with fewer bytes.
            while (bytesToTransfer > 0)
            {
              var bytesTransferred = owner.socket.Receive(buf, iosize, bytesToTransfer, flags, out error);
              if (0 == bytesTransferred) break;

              iosize += bytesTransferred;
              bytesToTransfer -= bytesTransferred;
            }
          }
        }
        catch (SocketException se)
        {
          error = se.SocketErrorCode;
        }
        catch (TimeoutException)
        {
          error = SocketError.TimedOut;
        }
        catch (ObjectDisposedException)
        {
          error = SocketError.Shutdown;
        }
        catch
        {
          error = SocketError.SocketError;
        }
        finally
        {
          // Freed before the completion call so the receive handler can prepare the next receive
          // from within its callback.
          Thread.VolatileWrite(ref receiving, 0);
        }

        // Results go through owner fields because the completion call takes no arguments;
        // CompleteAsyncReceiveImpl reads them back.
        owner.r_result = error;
        owner.r_iosize = iosize;
        owner.CompleteAsyncReceive();
      }

      public void Prepare(int? size, SocketFlags flags)
      {
        if (0 != Interlocked.CompareExchange(ref receiving, 1, 0))
        {
          throw new InvalidOperationException();
        }
        // The slot is released before throwing, otherwise every later receive would be refused as
        // busy.
        if (!owner.socket.Connected)
        {
          Thread.VolatileWrite(ref receiving, 0);
          throw new SocketException((int)SocketError.NotConnected);
        }

        argSize = size;
        argFlags = flags;
      }

      public void Execute()
      {
        signal.Set();
      }
    }
    #endregion

    #region SendWorker
    /// <summary>
    /// Owns the send thread; unlike RecvWorker, Execute both claims the slot and wakes the thread.
    /// </summary>
    private sealed class SendWorker : IDisposable
    {
      private readonly ThreadedStreamSocket owner;
      private readonly Thread thread;
      private volatile bool exit;

      private readonly AutoResetEvent signal = new AutoResetEvent(false);
      private int sending;

      // atomic write access, no read barrier required.
      private IList<ArraySegment<byte>> argBuffers;
      private bool argNoDelay;
      private SocketFlags argFlags;

      public SendWorker(ThreadedStreamSocket owner)
      {
        this.owner = owner;
        thread = new Thread(DoSend) { 
          Name = "StreamSocket:Send:" + owner.remote?.ToString(), 
          Priority = ThreadPriority.Highest, 
          IsBackground = true 
        };
        thread.Start();
      }

      public void Dispose()
      {
        signal.Dispose();
        GC.SuppressFinalize(this);
      }

      public void ShutdownAsync()
      {
        exit = true;
        signal.Set();
      }

      private void DoSend()
      {
        for (;;)
        {
          if (!signal.WaitOne()) break;
          if (exit) break;

          // no VolatileRead Required. only this thread can update the value.
          var buffers = argBuffers;
          // The field and the local are both cleared so the caller's buffer list is not kept alive
          // between sends.
          argBuffers = null;

          Send(buffers, argFlags, argNoDelay);

          buffers = null;
        }
      }

      private void Send(IList<ArraySegment<byte>> buffers, SocketFlags flags, bool noDelay)
      {
        SocketError error;
        var iosize = 0;
        try
        {
          // Applied before every send, since each send request carries its own nodelay choice.
          owner.NoDelay = noDelay;
          iosize = owner.socket.Send(buffers, flags, out error);
        }
        catch (SocketException se)
        {
          error = se.SocketErrorCode;
        }
        catch (TimeoutException)
        {
          error = SocketError.TimedOut;
        }
        catch (ObjectDisposedException)
        {
          // try to invoke AsyncStreamSocket.DisconnectAsync
          error = SocketError.Shutdown;
        }
        catch
        {
          error = SocketError.SocketError;
        }
        finally
        {
          // Freed before CompleteAsyncSend for the same reason as in RecvWorker: the handler may
          // start the next send.
          Thread.VolatileWrite(ref sending, 0);
        }

        owner.s_result = error;
        owner.s_iosize = iosize;
        owner.CompleteAsyncSend();
      }

      public void Execute(IList<ArraySegment<byte>> buffers, SocketFlags flags, bool nodelay)
      {
        if (0 != Interlocked.CompareExchange(ref sending, 1, 0))
        {
          throw new InvalidOperationException();
        }

        if (!owner.socket.Connected)
        {
          Thread.VolatileWrite(ref sending, 0);
          throw new SocketException((int)SocketError.NotConnected);
        }

        argBuffers = buffers;
        argFlags = flags;
        argNoDelay = nodelay;

        signal.Set();
      }
    }
    #endregion

    private readonly RecvWorker recv;
    private readonly SendWorker send;

    // Our logic does not guarantee you can have any number of operations at any given time.

    // Disconnect
    private Exception d_error;

    // Receive
    private SocketError r_result; // SocketError.Success means IO SUCCESS
    private int r_iosize;         // Actual IO transferred

    //Send
    //  input
    private IList<ArraySegment<byte>> s_buffers;
    private bool s_nodelay;
    //  output
    private SocketError s_result; // SocketError.Success means IO SUCCESS
    private int s_iosize; // Actual IO transferred

    /// <summary>
    /// Every receive writes here from offset 0, and the handler is given this same array, so its
    /// bytes hold only until the next receive; RECV_BUFFER_SIZE sets the starting length.
    /// </summary>
    private byte[] buf = new byte[RECV_BUFFER_SIZE];

    public ThreadedStreamSocket(Socket connectedSocket, EndPoint remote)
      : base(connectedSocket, remote)
    {
      recv = new RecvWorker(this);
      send = new SendWorker(this);
    }

    protected override void DisposeImpl()
    {
      // Only signals the workers to exit; a thread blocked in Receive or Send checks the flag once
      // its call returns and it waits again.
      recv?.ShutdownAsync();
      send?.ShutdownAsync();

      base.DisposeImpl();
    }

    /// <summary>
    /// Swaps the receive buffer; a sized receive larger than this buffer makes Receive throw, which
    /// Recv reports as SocketError.SocketError.
    /// </summary>
    public override void AssignBuffer(byte[] buffer)
    {
      buf = buffer;
    }

    #region Disconnect Async Impl

    /// <summary>
    /// Disconnects synchronously on the caller's thread and returns NeedCompletion, so the
    /// completion runs without a worker; any exception is kept in d_error instead of thrown.
    /// </summary>
    protected override AsyncResult InitiateAsyncDisconnectImpl(object context)
    {
      d_error = null;

      try
      {
        socket.Disconnect(false);
      }
      catch (Exception e)
      {
        d_error = e;
      }

      return AsyncResult.NeedCompletion;
    }

    protected override AsyncResult CompleteAsyncDisconnectImpl(AsyncSocketDisconnected handler, object state)
    {
      SocketError error = SocketError.Success;
      // SocketException maps to its own code, any other exception to SocketError.SocketError, and
      // no exception to Success.
      if (d_error is SocketException)
      {
        error = ((SocketException)d_error).SocketErrorCode;
      }
      else if (null != d_error)
      {
        error = SocketError.SocketError;
      }
      handler.Invoke(this, error, state);

      return AsyncResult.Fin;
    }
    #endregion

    #region Receive Async Impl

    protected override void PrepareReceiveAsyncImpl(bool sized, int size)
    {
      // sized false becomes null, asking for whatever one Receive returns.
      recv.Prepare(sized ? (int?)size : null, SocketFlags.None);
    }
    protected override AsyncResult InitiateAsyncReceiveImpl(object context)
    {
      recv.Execute();

      return AsyncResult.Pending;
    }

    protected override AsyncResult CompleteAsyncReceiveImpl(AsyncSocketReceived handler, object state)
    {
      handler(this, r_result, buf, r_iosize, state);

      return AsyncResult.Fin;
    }
    #endregion

    #region Send Async Impl

    protected override void PrepareSendAsyncImpl(IList<ArraySegment<byte>> bufferList, bool nodelay)
    {
      // Only stores the request; the busy check and connection check happen later in
      // SendWorker.Execute.
      s_buffers = bufferList;
      s_nodelay = nodelay;
    }
    protected override AsyncResult InitiateAsyncSendImpl(object context)
    {
      send.Execute(s_buffers, SocketFlags.None, s_nodelay);

      return AsyncResult.Pending;
    }

    protected override AsyncResult CompleteAsyncSendImpl(AsyncSocketSent handler, object state)
    {
      handler(this, s_result, state);

      return AsyncResult.Fin;
    }

    #endregion
  }
}
