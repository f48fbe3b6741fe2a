using System.IO.Compression;
using System.Net;  // DnsPermission
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RemoteViewing.Vnc
{
	/// <summary>
	/// Callback that supplies password characters for the given client.
	/// </summary>
	public delegate char[] PasswordRequiredCallback(VncClient client);

	public class VncClient
	{
	}
}
