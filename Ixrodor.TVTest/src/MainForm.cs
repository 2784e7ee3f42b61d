/*
 * Hidden zero-size window that receives one registered message, passes it to its PluginClient, and
 * ends its thread's message loop when it closes.
 */
using Ixrodor.Win32;
using System;
using System.Windows.Forms;

namespace Ixrodor.TVTest
{
	public class MainForm : Form
	{
		PluginClient owner;
		readonly uint TvtestBridgeMessage;
		
		public MainForm(PluginClient owner)
		{
			this.owner = owner;
			ShowInTaskbar = false;
			FormBorderStyle = FormBorderStyle.None;
			Width = 0;
			Height = 0;
			// The same string yields the same message ID in every process, which lets the sender
			// and this window agree on it.
			TvtestBridgeMessage = User32.RegisterWindowMessage("jp.ixrodor.tvtest.plugin.eventcallback");
		}
		
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Hide();
		}
		
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			Application.ExitThread();
		}
		
		protected override void WndProc(ref Message m)
		{
			if(m.Msg != TvtestBridgeMessage){
				base.WndProc(ref m);
				return;
			}
			
			owner.WndProc(ref m);
		}		
	}
}
