/*
 * Tests three socket models (thread-based, asynchronous I/O and I/O completion ports) through
 * their shared base types. Create picks a server and client pair by model name, and Connect links
 * them over a free loopback port. Send and Receive wrap callbacks in TaskCompletionSources, which
 * Await waits on for at most ten seconds. Other tests cover peer close, garbage collection of a
 * client, the factory's app setting, misuse exceptions, unhandled handler exceptions, segmented
 * sends and the receive timeout.
 */
using Asynchrony.Net.Sockets;
using Asynchrony.Net.Sockets.AsynchronousIo;
using Asynchrony.Net.Sockets.IoCompletionPorts;
using Asynchrony.Net.Sockets.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class SocketTests
{
	static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

	internal static T Await<T>(TaskCompletionSource<T> source)
	{
		// A missing callback fails the test with "timed out" instead of hanging, and Result then
		// cannot block.
		Assert.True(source.Task.Wait(Wait), "timed out");
		return source.Task.Result;
	}

	internal static IPEndPoint FreeEndPoint()
	{
		// Port 0 makes the system choose a free port. The listener is stopped again so the caller
		// can bind to that port.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var endpoint = (IPEndPoint)listener.LocalEndpoint;
		listener.Stop();
		return endpoint;
	}

	internal static (AsyncServerSocket, AsyncClientSocket) Create(string model)
	{
		switch (model)
		{
			case "Threading": return (new ThreadedServerSocket(), new ThreadedClientSocket());
			case "AsynchronousIo": return (new AsyncIoServerSocket(), new AsyncIoClientSocket());
			// Every other name, "IoCompletionPorts" included, gives the completion-port pair.
			default: return (new IocpServerSocket(), new IocpClientSocket());
		}
	}

	// Connects a client of the model to a server of the model; returns (server side, client side).
	internal static (AsyncStreamSocket, AsyncStreamSocket) Connect(string model)
	{
		var (server, client) = Create(model);
		var endpoint = FreeEndPoint();
		server.Bind(endpoint);
		server.Listen();
		var accepted = new TaskCompletionSource<AsyncStreamSocket>();
		var connected = new TaskCompletionSource<AsyncStreamSocket>();
		server.AcceptAsync((s, error, stream, state) => {
			// An assertion failing here throws on the callback's thread and leaves the source
			// unset, so the test then fails through Await's timeout.
			Assert.Equal(SocketError.Success, error);
			accepted.SetResult(stream);
		}, null);
		client.ConnectAsync(endpoint, (s, error, stream, state) => {
			Assert.Equal(SocketError.Success, error);
			connected.SetResult(stream);
		}, null);
		return (Await(accepted), Await(connected));
	}

	static void Send(AsyncStreamSocket socket, byte[] data)
	{
		var sent = new TaskCompletionSource<SocketError>();
		socket.SendAsync(data, (s, error, state) => sent.SetResult(error), null);
		Assert.Equal(SocketError.Success, Await(sent));
	}

	static TaskCompletionSource<byte[]> Receive(AsyncStreamSocket socket, int size = -1)
	{
		var received = new TaskCompletionSource<byte[]>();
		AsyncSocketReceived handler = (s, error, buffer, count, state) => {
			Assert.Equal(SocketError.Success, error);
			received.SetResult(buffer.Take(count).ToArray());
		};
		// A negative size selects the receive that completes with whatever arrives; otherwise the
		// receive waits for that many bytes.
		if (size < 0)
			socket.ReceiveAsync(handler, null);
		else
			socket.ReceiveAsync(size, handler, null);
		return received;
	}

	[Theory]
	[InlineData("Threading")]
	[InlineData("AsynchronousIo")]
	[InlineData("IoCompletionPorts")]
	public void WholeJob(string model)
	{
		var (server, client) = Connect(model);

		var sized = Receive(server, 10);
		Send(client, new byte[] { 1, 2, 3, 4 });
		// Only 4 of the 10 bytes have arrived, so the sized receive must still be pending after
		// 200 ms.
		Assert.False(sized.Task.Wait(200));
		Send(client, new byte[] { 5, 6, 7, 8, 9, 10 });
		Assert.Equal(Enumerable.Range(1, 10).Select(i => (byte)i), Await(sized));

		var unsized = Receive(server);
		Send(client, new byte[] { 42, 43, 44 });
		Assert.Equal(new byte[] { 42, 43, 44 }, Await(unsized));

		var disconnected = new TaskCompletionSource<SocketError>();
		client.DisconnectAsync((s, error, state) => disconnected.SetResult(error), null);
		Assert.Equal(SocketError.Success, Await(disconnected));

		object closedInfo = null;
		server.Closed = (s, info) => closedInfo = info;
		// Close passes its argument on to the Closed handler as the second parameter.
		server.Close("bye");
		Assert.Equal("bye", closedInfo);
		server.Dispose();
		client.CloseAndDispose(null);
	}

	[Theory]
	[InlineData("Threading")]
	[InlineData("AsynchronousIo")]
	[InlineData("IoCompletionPorts")]
	public void SizedReceiveEndsShortWhenThePeerCloses(string model)
	{
		var (server, client) = Connect(model);
		var sized = Receive(server, 10);
		Send(client, new byte[] { 1, 2, 3, 4 });
		// Closing the client ends the pending 10-byte receive early, with the 4 bytes that did
		// arrive.
		client.CloseAndDispose(null);
		Assert.Equal(new byte[] { 1, 2, 3, 4 }, Await(sized));
		server.CloseAndDispose(null);
	}

	// Connects a client made in a frame of its own, so that it can be collected once connected.
	[MethodImpl(MethodImplOptions.NoInlining)]
	static WeakReference ConnectDropped(IPEndPoint endpoint, TaskCompletionSource<AsyncStreamSocket> connected)
	{
		// Only the WeakReference leaves this method, so no stack slot of the test keeps the client
		// alive.
		var client = new IocpClientSocket();
		client.ConnectAsync(endpoint, (s, error, stream, state) => connected.SetResult(stream), null);
		return new WeakReference(client);
	}

	[Fact]
	public void IocpStreamOutlivesItsDroppedClient()
	{
		var server = new IocpServerSocket();
		var endpoint = FreeEndPoint();
		server.Bind(endpoint);
		server.Listen();
		var accepted = new TaskCompletionSource<AsyncStreamSocket>();
		server.AcceptAsync((s, error, stream, state) => accepted.SetResult(stream), null);
		var connected = new TaskCompletionSource<AsyncStreamSocket>();
		var client = ConnectDropped(endpoint, connected);
		var stream = Await(connected);
		// Collects repeatedly until the client object is gone; the stream must still send
		// afterwards.
		Assert.True(SpinWait.SpinUntil(() => { GC.Collect(); GC.WaitForPendingFinalizers(); return !client.IsAlive; }, Wait));

		var received = Receive(Await(accepted));
		Send(stream, new byte[] { 1, 2 });
		Assert.Equal(new byte[] { 1, 2 }, Await(received));
		server.CloseAndDispose(null);
		stream.CloseAndDispose(null);
	}

	[Fact]
	public void DisposingAnOpenStreamClosesTheConnection()
	{
		var (server, client) = Connect("AsynchronousIo");
		var received = Receive(client);
		// Disposing the server-side stream closes the connection, so the client's receive
		// completes with no bytes.
		server.Dispose();
		Assert.Empty(Await(received));
		client.CloseAndDispose(null);
	}

	/// <summary>
	/// Deriving from MarshalByRefObject makes calls from the test domain run inside the new domain,
	/// where its own config file applies.
	/// </summary>
	public class Probe : MarshalByRefObject
	{
		public string ServerType()
		{
			using (var server = AsyncSocketFactory.Default.CreateServerSocket())
				return server.GetType().Name;
		}
	}

	// Default is chosen once per AppDomain, so each configuration gets a domain of its own.
	[Theory]
	[InlineData("<add key='asyncsocketmodel' value='asynchronousio'/>", "AsyncIoServerSocket")]
	[InlineData("<add key='asyncsocketmodel' value='IoCompletionPorts'/>", "IocpServerSocket")]
	[InlineData("<add key='asyncsocketmodel' value='sockets'/>", "ThreadedServerSocket")]
	[InlineData("", "ThreadedServerSocket")]
	public void FactoryFollowsTheAppSetting(string setting, string expected)
	{
		// The setting is matched regardless of case, as "asynchronousio" shows. Both "sockets" and
		// an empty appSettings give the threaded model.
		var config = Path.GetTempFileName();
		File.WriteAllText(config, "<?xml version='1.0'?><configuration><appSettings>" + setting + "</appSettings></configuration>");
		var domain = AppDomain.CreateDomain("factory", null, new AppDomainSetup {
			ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
		try
		{
			var probe = (Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName);
			Assert.Equal(expected, probe.ServerType());
		}
		finally
		{
			// The domain is unloaded before its config file is deleted.
			AppDomain.Unload(domain);
			File.Delete(config);
		}
	}

	[Fact]
	public void OneOperationOfAKindAtATimeAndNoneAfterDispose()
	{
		var (server, client) = Connect("Threading");
		server.ReceiveAsync((s, error, buffer, count, state) => { }, null);
		// While one receive is pending, another receive of either kind throws
		// InvalidOperationException, even with a null handler.
		Assert.Throws<InvalidOperationException>(() => server.ReceiveAsync((s, error, buffer, count, state) => { }, null));
		Assert.Throws<InvalidOperationException>(() => server.ReceiveAsync(4, null));

		client.CloseAndDispose(null);
		// After CloseAndDispose, send and disconnect throw ObjectDisposedException.
		Assert.Throws<ObjectDisposedException>(() => client.SendAsync(new byte[1], null));
		Assert.Throws<ObjectDisposedException>(() => client.DisconnectAsync(null));
		server.CloseAndDispose(null);
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void ThrowingHandlerRaisesUnhandledExceptionAndDisposesUnlessKept(bool close)
	{
		var (server, client) = Connect("Threading");
		var raised = new TaskCompletionSource<Exception>();
		UnhandledSocketExceptionHandler onUnhandled = (AsyncSocket socket, Exception ex, ref bool dispose) => {
			Assert.Same(server, socket);
			// Leaving dispose true lets the socket be disposed after the handler returns; setting
			// it false keeps the socket open.
			dispose = close;
			raised.SetResult(ex);
		};
		// UnhandledException is static, so the handler is removed in finally to keep it out of
		// later tests.
		AsyncSocket.UnhandledException += onUnhandled;
		try
		{
			server.ReceiveAsync((s, error, buffer, count, state) => throw new FormatException(), null);
			Send(client, new byte[] { 1 });
			Assert.IsType<FormatException>(Await(raised));
			// Disposed must become true within 1 s exactly when the handler left dispose true.
			Assert.Equal(close, SpinWait.SpinUntil(() => server.Disposed, 1000));
		}
		finally
		{
			AsyncSocket.UnhandledException -= onUnhandled;
			server.CloseAndDispose(null);
			client.CloseAndDispose(null);
		}
	}

	[Theory]
	[InlineData("Threading", -1, -1)]
	[InlineData("AsynchronousIo", -1, -1)]
	[InlineData("IoCompletionPorts", 10, -1)]
	[InlineData("IoCompletionPorts", -1, 2)]
	[InlineData("IoCompletionPorts", 10, 2)]
	public void SegmentListArrivesWholeAndInOrder(string model, int datagramSize, int fragmentCount)
	{
		// These limits are static, so they are set before connecting and put back to -1 in finally
		// for the other cases and tests.
		IocpStreamSocket.MAX_SEND_DATAGRAM_SIZE = datagramSize;
		IocpStreamSocket.MAX_SEND_FRAGMENT_COUNT = fragmentCount;
		var (server, client) = Connect(model);
		try
		{
			var data = Enumerable.Range(0, 60).Select(i => (byte)i).ToArray();
			var segments = new List<ArraySegment<byte>>();
			int offset = 0;
			// Seven segments of 4, 8, 15, 3, 12, 5 and 13 bytes add up to 60 and cover data end to
			// end. Whatever the limits, the receiver must get all 60 bytes in order.
			foreach (var size in new[] { 4, 8, 15, 3, 12, 5, 13 })
			{
				segments.Add(new ArraySegment<byte>(data, offset, size));
				offset += size;
			}
			var sent = new TaskCompletionSource<SocketError>();
			client.SendAsync(segments, (s, error, state) => sent.SetResult(error), null);
			Assert.Equal(SocketError.Success, Await(sent));
			Assert.Equal(data, Await(Receive(server, data.Length)));
		}
		finally
		{
			IocpStreamSocket.MAX_SEND_DATAGRAM_SIZE = -1;
			IocpStreamSocket.MAX_SEND_FRAGMENT_COUNT = -1;
			server.CloseAndDispose(null);
			client.CloseAndDispose(null);
		}
	}

	[Fact]
	public void IocpReceiveEndsWithTimedOutPastTheTimeout()
	{
		var saved = IocpStreamSocket.AsyncReceiveTimeout;
		// AsyncReceiveTimeout is static, so its value is saved and restored. With it set to 300
		// and nothing sent, the receive must end with TimedOut.
		IocpStreamSocket.AsyncReceiveTimeout = 300;
		var (server, client) = Connect("IoCompletionPorts");
		try
		{
			var received = new TaskCompletionSource<SocketError>();
			server.ReceiveAsync((s, error, buffer, count, state) => received.SetResult(error), null);
			Assert.Equal(SocketError.TimedOut, Await(received));
		}
		finally
		{
			IocpStreamSocket.AsyncReceiveTimeout = saved;
			server.CloseAndDispose(null);
			client.CloseAndDispose(null);
		}
	}
}
