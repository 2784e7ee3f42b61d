// Stand-in for the TV viewer's plugin, the other end of the bridge: it posts one event to
// every window, as the plugin does, and exits.
using Ixrodor.TVTest;
using Ixrodor.Win32;
using System;
using System.Globalization;

static class Program
{
	static int Main(string[] args)
	{
		if (args.Length != 4)
		{
			Console.Error.WriteLine("usage: TVTestPlugin <PluginEvents name> <status hex> <tsid> <sid>");
			return 2;
		}
		var evnt = (PluginEvents)Enum.Parse(typeof(PluginEvents), args[0], true);
		var status = int.Parse(args[1], NumberStyles.HexNumber);
		var tsid = int.Parse(args[2]);
		var sid = int.Parse(args[3]);

		// The layout that PluginClient.WndProc decodes.
		var wParam = (IntPtr)((status << 16) | (int)evnt);
		var lParam = (IntPtr)((sid << 16) | tsid);
		var msg = User32.RegisterWindowMessage("jp.ixrodor.tvtest.plugin.eventcallback");
		User32.PostMessage(User32.HWND_BROADCAST, msg, wParam, lParam);
		return 0;
	}
}
