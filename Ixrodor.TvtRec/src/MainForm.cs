/*
 * Hosts a PluginClient in a window. The client is started when the form loads and shut down when
 * the form closes, and each event it raises becomes one line in a list that fills the form.
 */
using Ixrodor.TVTest;
using System;
using System.Windows.Forms;

namespace Ixrodor.TvtRec
{
    /// <summary>
    /// メインウィンドウ。PluginClient を動かし、受け取ったイベントを一行ずつ表示する
    /// </summary>
    public class MainForm : Form
    {
        private readonly PluginClient client = new PluginClient();
        private readonly ListBox events = new ListBox { Dock = DockStyle.Fill };

        public MainForm()
        {
            Text = "TvtRec";
            Width = 600;
            Controls.Add(events);
            client.Received += client_Received;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            client.PrepareAndStartOrError();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The form does not wait for the shutdown to finish before it closes.
            client.ShutdownAsync();
            base.OnFormClosed(e);
        }

        // Runs on the plugin's thread; args is reused by the next event, so the line is made here.
        private void client_Received(PluginEvents evt, PluginEventArgs args, ref bool consumed)
        {
            var line = string.Format("{0} {1} {2} TSID={3} SID={4}", evt, args.PluginStatus, args.RecordingStatus,
                args.CurrentChannel.TransportStreamId, args.CurrentChannel.ServiceId);
            // BeginInvoke queues the add on the form's UI thread without blocking the raising
            // thread, because ListBox items may only be changed from the UI thread.
            BeginInvoke(new MethodInvoker(() => events.Items.Add(line)));
        }
    }
}
