using RemoteViewing.Vnc;
using RemoteViewing.Windows.Forms;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;

namespace mimevel.Fernwartung
{
	/// <summary>
	/// Shared close handle for the COM socket wrapper and the stream wrapper.
	/// </summary>
	interface IVirtualConnection { void Close(); }
}
