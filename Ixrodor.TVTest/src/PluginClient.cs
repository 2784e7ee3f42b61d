/*
 * Runs a hidden MainForm on its own background thread and turns each bridge message into a
 * PluginEvents value plus a shared PluginEventArgs, which are raised through Received.
 * StartAsyncOperation starts the thread. The thread's message loop runs until InitiateShutdown
 * closes the form from that thread, and shutdown completion is reported only after Application.Run
 * returns. Channel fields in the args carry over from one message to the next. Handler exceptions
 * are swallowed.
 */
using Ixrodor.TVTest.Properties;
using System;
using System.Threading;
using System.Windows.Forms;
using Asynchrony.Workers;

namespace Ixrodor.TVTest
{
	public class PluginClient : AsyncWorker.Simple
	{
		readonly ApplicationContext context;
		readonly Thread thread;
		
		
		
		public PluginClient()
		{
			var form = new MainForm(this);
			context = new ApplicationContext(form);
			thread = new Thread(DoReceive);
		}
		
		
		public event PluginEventHandler Received;
		/// <summary>
		/// One instance is reused for every message, so handlers see it change between events and
		/// should copy whatever they keep.
		/// </summary>
		readonly PluginEventArgs args = new PluginEventArgs();
		
		
		[STAThread]
		void DoReceive()
		{
			Thread.CurrentThread.Name = "PluginClient";
			Thread.CurrentThread.IsBackground = true;
			Application.Run(context);
			InformShutdownCompletion();
		}
		
		protected override void StartAsyncOperation()
		{
			thread.Start();
		}
		
		protected override bool InitiateShutdown()
		{
			try{
				// Close has to run on the form's own thread. If Invoke throws, false is returned.
				context.MainForm.Invoke(new MethodInvoker(() => context.MainForm.Close()));
				return true;
			}catch(Exception){}
			return false;
		}
		
		protected override void CompleteShutdown()
		{
		}
		
		protected override void DestroyImmediately()
		{
			try{
				context.Dispose();
			}catch{}
		}
		

		internal void WndProc(ref Message m)
		{
		    var wparam = m.WParam;
		    var lparam = m.LParam;
		    // Example: WParam 0x01030002 gives event 2, EVENT_CHANNELCHANGE, and param1 0x0103.
		    // That yields status bits 0x03 (Enabled, Preview) and recording bits 1,
		    // RECORD_STATUS_RECORDING.
		    uint msg = (uint)(wparam.ToInt32() & 0xFFFF);
		    uint param1 = (uint)(wparam.ToInt32() & ~0xFFFF) >> 16;
		    
		    var evnt = (PluginEvents)msg;
		    
		    args.PluginStatus = (PluginStatus)(param1 & (uint)PluginStatus.MASK);
		    args.RecordingStatus = (RecordingStatus)((param1 >> 8) & (uint)RecordingStatus.MASK);
		    
			switch(evnt){
			case PluginEvents.EVENT_CHANNELCHANGE:
			case PluginEvents.EVENT_SERVICECHANGE:
			case PluginEvents.EVENT_DRIVERCHANGE:
			case PluginEvents.EVENT_SERVICEUPDATE:
			case PluginEvents.EVENT_RECORDSTATUSCHANGE:
			case PluginEvents.EVENT_PREVIEWCHANGE:
			case PluginEvents.EVENT_CLOSE:
			case PluginEvents.EVENT_STARTRECORD:
			case PluginEvents.EVENT_RELAYRECORD:
				var tsid = lparam.ToInt32() & 0xFFFF;
				// High 16 bits give the service id.
				var sid = (int)((uint)lparam.ToInt32() >> 16);
				// A zero pair leaves the channel as it is. A new tsid saves the old channel as
				// previous, while a new sid alone only updates the current one.
				if(tsid != 0 || sid != 0){
					if(args.CurrentChannel.TransportStreamId != tsid){
						args.PreviousChannel = args.CurrentChannel;
						args.CurrentChannel.TransportStreamId = tsid;
						args.CurrentChannel.ServiceId = sid;
					}else if(args.CurrentChannel.ServiceId != sid){
						args.CurrentChannel.ServiceId = sid;
					}
				}
				break;
			}
			
			FirePluginEvent(evnt, args);
		}
		
		void FirePluginEvent(PluginEvents evnt, PluginEventArgs args)
		{
			var received = Received;
			if(received != null){
				try{
					bool consumed = false;
					received(evnt, args, ref consumed);
				}catch(Exception){
				}
			}
		}
	}
	
	public class PluginEventArgs
	{
		public struct ChannelInfoArgs
		{
			public int ServiceId;
			public int TransportStreamId;
		}
		
		public PluginStatus PluginStatus;
		public RecordingStatus RecordingStatus;
		public ChannelInfoArgs CurrentChannel;
		public ChannelInfoArgs PreviousChannel;
	}
}
