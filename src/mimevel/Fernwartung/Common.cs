// There are two sides:
// * Server side is ASP.Net or OWIN WebAPI based, it can be version controlled with the rest of the webserver app infrastructure
//		and has the own implementation for accessing sockets
// * The client which initiates the remote sessions can be remote operated by a VBScript file.
//       The client side should be as simple as possible to allow maximum compatibility.
//		The client side provides multiple sockets to the caller and tunnels the actual VNC traffic depending on the underlying socket implementation of the platform.
//       On WinCE platforms, VNC must be tunneled over websocket (ws:// scheme). There is a small COM object providing a signature compatible rudimentary socket API.
//       On other platforms (i.e. WinXP / WinVista, Win7) a regular TCP connection (vnc://) is used which has less overhead.
namespace mimevel.Fernwartung
{
	public class Common
	{
		/// <summary>
		/// Transport-neutral byte channel behind the COM socket and stream wrappers. Read fills
		/// buff from index 0 and returns the count, which may be below bufflen.
		/// </summary>
		internal interface IFernwartungDataConnection
		{
			int Read(byte[] buff, int bufflen);
			void Write(byte[] buff, int bufflen);
			void Close();
		}
	}
}
