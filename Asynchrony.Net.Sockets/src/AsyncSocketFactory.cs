/*
 * Picks the process-wide Default factory once, in the static constructor, from the
 * "asyncsocketmodel" app setting, and subclasses build client and server sockets for that model. A
 * missing, blank or unparseable value falls back to Threading.
 */
using System;
using System.Configuration;

namespace Asynchrony.Net.Sockets
{
	/// <summary>Abstract socket factory class.</summary>
	/// <seealso cref="Asynchrony.Net.Sockets.AsynchronousIo.Factory"/>
	/// <seealso cref="Asynchrony.Net.Sockets.IoCompletionPorts.Factory"/>
	/// <seealso cref="Asynchrony.Net.Sockets.Threading.Factory"/>
	public abstract class AsyncSocketFactory
	{
		static AsyncSocketFactory()
		{
			var appSetting = ConfigurationManager.AppSettings["asyncsocketmodel"];

			AsyncSocketModel model;
			if (
				string.IsNullOrWhiteSpace(appSetting)
				|| !Enum.TryParse(appSetting, true, out model)
			)
			{
				model = AsyncSocketModel.Threading;
			}

			switch (model)
			{
				case AsyncSocketModel.AsynchronousIo:
					Default = new Sockets.AsynchronousIo.Factory();
					break;

				case AsyncSocketModel.IoCompletionPorts:
					Default = new Sockets.IoCompletionPorts.Factory();
					break;

				case AsyncSocketModel.Threading:
				default:
					Default = new Sockets.Threading.Factory();
					break;
			}
		}

		public static readonly AsyncSocketFactory
			Default;

		public abstract AsyncClientSocket CreateClientSocket();

		public abstract AsyncServerSocket CreateServerSocket();
	}
}
