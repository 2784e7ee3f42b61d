/*
 * Tests the Ixrodor.Net socket wrappers over loopback. Connect pairs a server-side stream with a
 * client-side stream, and Send blocks until a send reports success. The tests cover sized and
 * unsized receives, disconnect, the Closed notification, a refused connect and a throwing receive
 * handler. Free endpoints and bounded waits come from SocketTests.
 */
using Ixrodor.Net;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

public class IxrodorNetTests
{
	// Returns the server side and the client side of one connection.
	static (AsyncStreamSocket, AsyncStreamSocket) Connect()
	{
		var endpoint = SocketTests.FreeEndPoint();
		var server = new AsyncServerSocket();
		server.Bind(endpoint);
		server.Listen();
		var accepted = new TaskCompletionSource<AsyncStreamSocket>();
		var connected = new TaskCompletionSource<AsyncStreamSocket>();
		server.AcceptAsync((s, error, stream, state) => accepted.SetResult(stream));
		new AsyncClientSocket().ConnectAsync(endpoint, (s, error, stream, state) => {
			Assert.Equal(SocketError.Success, error);
			connected.SetResult(stream);
		});
		// Both sides are awaited, so the connection is up at both ends before the pair is
		// returned.
		return (SocketTests.Await(accepted), SocketTests.Await(connected));
	}

	static void Send(AsyncStreamSocket socket, params byte[] data)
	{
		var sent = new TaskCompletionSource<SocketError>();
		socket.SendAsync(data, 0, data.Length, (s, error, state) => sent.SetResult(error), null);
		Assert.Equal(SocketError.Success, SocketTests.Await(sent));
	}

	[Fact]
	public void WholeJob()
	{
		var (server, client) = Connect();
		// Only the two streams are still referenced here. The collection checks that the
		// connection keeps working after the sockets that made it become unreachable.
		GC.Collect();
		GC.WaitForPendingFinalizers();

		var sized = new TaskCompletionSource<byte[]>();
		// The sized receive needs all 6 bytes. After 3 it must still be pending at 200 ms, and the
		// second send completes it with all six in order.
		server.ReceiveAsync(6, (s, error, buffer, size, state) => sized.SetResult(buffer.Take(size).ToArray()));
		Send(client, 1, 2, 3);
		Assert.False(sized.Task.Wait(200));
		Send(client, 4, 5, 6);
		Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, SocketTests.Await(sized));

		var unsized = new TaskCompletionSource<byte[]>();
		// The unsized receive completes with whatever arrives first, here the two bytes.
		server.ReceiveAsync((s, error, buffer, size, state) => unsized.SetResult(buffer.Take(size).ToArray()), "state");
		Send(client, 9, 8);
		Assert.Equal(new byte[] { 9, 8 }, SocketTests.Await(unsized));

		var disconnected = new TaskCompletionSource<SocketError>();
		client.DisconnectAsync((s, error) => disconnected.SetResult(error));
		Assert.Equal(SocketError.Success, SocketTests.Await(disconnected));

		var closed = new TaskCompletionSource<AsyncSocket>();
		// TrySetResult tolerates Closed being raised more than once.
		server.Closed = s => closed.TrySetResult(s);
		server.Close();
		Assert.Same(server, SocketTests.Await(closed));
		server.Dispose();
		client.CloseAndDispose();
	}

	[Fact]
	public void RefusedConnectClosesTheClient()
	{
		var client = new AsyncClientSocket();
		var closed = new TaskCompletionSource<bool>();
		var result = new TaskCompletionSource<SocketError>();
		client.Closed = s => closed.TrySetResult(true);
		// Nothing listens on the free endpoint, so the connect is refused. The handler gets a null
		// stream, and the client raises Closed.
		client.ConnectAsync(SocketTests.FreeEndPoint(), (s, error, stream, state) => {
			Assert.Null(stream);
			result.SetResult(error);
		});
		Assert.Equal(SocketError.ConnectionRefused, SocketTests.Await(result));
		Assert.True(SocketTests.Await(closed));
	}

	[Fact]
	public void ThrowingReceiveHandlerClosesTheStream()
	{
		var (server, client) = Connect();
		var closed = new TaskCompletionSource<bool>();
		server.Closed = s => closed.TrySetResult(true);
		// An exception thrown by the handler must close the stream.
		server.ReceiveAsync((s, error, buffer, size, state) => throw new FormatException());
		Send(client, 7);
		Assert.True(SocketTests.Await(closed));
		client.CloseAndDispose();
	}
}
