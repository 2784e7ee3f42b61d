/*
 * Tests how PluginClient decodes plugin events, in two ways: by running an executable that
 * broadcasts a registered window message to all windows, and by handing a built Message straight
 * to WndProc. The tests check the event, status and channel fields raised through Received, how
 * the previous channel is tracked, and that a throwing handler does not block later events.
 */
using Ixrodor.TVTest;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PluginClientTests
{
	// Runs the plugin stand-in, which broadcasts one event as the viewer's plugin does.
	internal static void Post(string evnt, string status, int tsid, int sid)
	{
		var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TVTestPlugin.exe");
		// ExecuteAssembly runs the program's Main in this domain and returns its exit code; 0
		// means the arguments were accepted and the message was posted.
		Assert.Equal(0, AppDomain.CurrentDomain.ExecuteAssembly(exe, new[] { evnt, status, tsid.ToString(), sid.ToString() }));
	}

	static void Deliver(PluginClient client, PluginEvents evnt, int tsid, int sid)
	{
		// wParam holds the status in its upper 16 bits and the event in the lower 16. lParam holds
		// the service ID above the transport stream ID, for example 1 << 16 | 100 for SID 1 on
		// TSID 100.
		var m = Message.Create(IntPtr.Zero, 0xC000, (IntPtr)(0x0001 << 16 | (int)evnt), (IntPtr)(sid << 16 | tsid));
		client.WndProc(ref m);
	}

	[Fact]
	public void StartedClientRaisesBroadcastEventsUntilShutdown()
	{
		var client = new PluginClient();
		var received = new BlockingCollection<string>();
		client.Received += (PluginEvents e, PluginEventArgs a, ref bool consumed) => received.Add(string.Join(" ",
			e, a.PluginStatus, a.RecordingStatus, a.CurrentChannel.TransportStreamId, a.CurrentChannel.ServiceId));
		var done = new ManualResetEventSlim();
		client.ShutdownCompleted += _ => done.Set();
		client.PrepareAndStartOrError();

		// Until the hidden window is up, a broadcast finds nobody, so it is sent again.
		string line = null;
		for (int i = 0; i < 20 && line == null; i++)
		{
			Post("EVENT_CHANNELCHANGE", "0102", 32736, 1024);
			received.TryTake(out line, 500);
		}
		// The status "0102" must come out as the names shown, with the channel taken from lParam.
		Assert.Equal("EVENT_CHANNELCHANGE Preview RECORD_STATUS_RECORDING 32736 1024", line);

		client.ShutdownAsync();
		Assert.True(done.Wait(10000));
		// IsDestroyed is polled for up to 5 s rather than read once right after completion.
		Assert.True(SpinWait.SpinUntil(() => client.IsDestroyed, 5000));
	}

	[Fact]
	public void ChannelsMoveOnlyWithANewTransportStream()
	{
		var client = new PluginClient();
		var seen = new List<string>();
		client.Received += (PluginEvents e, PluginEventArgs a, ref bool consumed) => seen.Add(string.Format("{0} {1}/{2} {3}/{4}",
			e, a.CurrentChannel.TransportStreamId, a.CurrentChannel.ServiceId, a.PreviousChannel.TransportStreamId, a.PreviousChannel.ServiceId));

		Deliver(client, PluginEvents.EVENT_CHANNELCHANGE, 100, 1);
		Deliver(client, PluginEvents.EVENT_SERVICECHANGE, 100, 2);
		Deliver(client, PluginEvents.EVENT_CHANNELCHANGE, 200, 3);
		Deliver(client, PluginEvents.EVENT_RECORDSTATUSCHANGE, 0, 0);
		Deliver(client, PluginEvents.EVENT_VOLUMECHANGE, 300, 4);

		// The previous channel moves only when a channel change brings a new transport stream ID.
		// The service change on 100 keeps 0/0, and the change to 200 records 100/2. Events of
		// other kinds leave both channels as they were, even when their lParam differs.
		Assert.Equal(new[] {
			"EVENT_CHANNELCHANGE 100/1 0/0",
			"EVENT_SERVICECHANGE 100/2 0/0",
			"EVENT_CHANNELCHANGE 200/3 100/2",
			"EVENT_RECORDSTATUSCHANGE 200/3 100/2",
			"EVENT_VOLUMECHANGE 200/3 100/2",
		}, seen);
	}

	[Fact]
	public void ThrowingHandlerDoesNotStopLaterEvents()
	{
		var client = new PluginClient();
		int calls = 0;
		client.Received += (PluginEvents e, PluginEventArgs a, ref bool consumed) => {
			calls++;
			throw new InvalidOperationException();
		};
		Deliver(client, PluginEvents.EVENT_CHANNELCHANGE, 100, 1);
		Deliver(client, PluginEvents.EVENT_CLOSE, 100, 1);
		// Both deliveries reach the handler, so the exception from the first must not be passed on
		// or stop the client.
		Assert.Equal(2, calls);
	}
}
