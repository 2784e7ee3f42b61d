// Stand-in for user32.dll, which does not exist where Windows Forms runs under Mono on X11.
// It does the two calls that the bridge and the plugin stand-in make through the X display.
using System;
using System.Runtime.InteropServices;

namespace Ixrodor.Win32
{
	public static class User32
	{
		public static readonly IntPtr HWND_BROADCAST = (IntPtr)0xFFFF;

		const string X11 = "libX11.so.6";
		const int ClientMessage = 33;

		[StructLayout(LayoutKind.Sequential, Size = 192)]
		struct XClientMessageEvent
		{
			public int type;
			public IntPtr serial;
			public int send_event;
			public IntPtr display;
			public IntPtr window;
			public IntPtr message_type;
			public int format;
			public IntPtr l0, l1, l2, l3, l4;
		}

		[DllImport(X11)] static extern IntPtr XOpenDisplay(string name);
		[DllImport(X11)] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
		[DllImport(X11)] static extern IntPtr XDefaultRootWindow(IntPtr display);
		[DllImport(X11)] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
		[DllImport(X11)] static extern int XFree(IntPtr data);
		[DllImport(X11)] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr eventMask, ref XClientMessageEvent e);
		[DllImport(X11)] static extern int XFlush(IntPtr display);

		static readonly object sync = new object();
		static IntPtr display;

		// Opened once, from DISPLAY.
		static IntPtr Display
		{
			get
			{
				if (display == IntPtr.Zero)
					display = XOpenDisplay(null);
				if (display == IntPtr.Zero)
					throw new InvalidOperationException("Cannot open the X display.");
				return display;
			}
		}

		/// <summary>
		/// The display's atom table is shared by every process on it, so a name gives the same id
		/// everywhere, in the range 0xC000 to 0xFFFF as on Windows.
		/// </summary>
		public static uint RegisterWindowMessage(string lpString)
		{
			lock (sync)
				return (uint)(0xC000 + XInternAtom(Display, lpString, false).ToInt64());
		}

		/// <summary>
		/// Mono's X11 driver takes a ClientMessage of type _SWF_PostMessageAtom as a posted message.
		/// A broadcast goes to every top-level window and to each of its children, since a form's
		/// handle is a child of its top-level X window.
		/// </summary>
		public static bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			lock (sync)
			{
				var e = new XClientMessageEvent {
					type = ClientMessage,
					display = Display,
					message_type = XInternAtom(Display, "_SWF_PostMessageAtom", false),
					format = 32,
					l1 = (IntPtr)msg,
					l2 = wParam,
					l3 = lParam,
				};
				if (hWnd == HWND_BROADCAST)
				{
					foreach (var top in Children(XDefaultRootWindow(Display)))
					{
						Send(ref e, top);
						foreach (var child in Children(top))
							Send(ref e, child);
					}
				}
				else
				{
					Send(ref e, hWnd);
				}
				XFlush(Display);
				return true;
			}
		}

		static void Send(ref XClientMessageEvent e, IntPtr window)
		{
			e.window = window;
			e.l0 = window;
			XSendEvent(Display, window, false, IntPtr.Zero, ref e);
		}

		static IntPtr[] Children(IntPtr window)
		{
			IntPtr root, parent, children;
			int count;
			if (XQueryTree(Display, window, out root, out parent, out children, out count) == 0)
				return new IntPtr[0];
			var result = new IntPtr[count];
			if (children != IntPtr.Zero)
			{
				Marshal.Copy(children, result, 0, count);
				XFree(children);
			}
			return result;
		}
	}
}
