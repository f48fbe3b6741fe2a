using RemoteViewing.Vnc;
using RemoteViewing.Windows.Forms.Server;
using System;
using System.IO;
using System.Windows.Forms;

namespace mimevel.Fernwartung
{
	/// <summary>
	/// Shares this machine's primary screen with the RemoteViewing VNC server over a stream (a WebSocketStream through the relay)
	/// </summary>
	class RemoteVncNetServerSession
	{
		/// <summary>
		/// Starts the session and returns; it runs on a background thread of its own.
		/// The server is view-only: it reads and drops all input, whatever viewOnly says.
		/// </summary>
		internal void Connect(Stream stream, bool viewOnly)
		{
			var session = new VncServerSession();
			session.SetFramebufferSource(new VncScreenFramebufferSource(Environment.MachineName, () => Screen.PrimaryScreen.Bounds));
			session.Connect(stream);
		}
	}
}
