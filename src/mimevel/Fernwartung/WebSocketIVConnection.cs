using System;
using System.Runtime.InteropServices;
using static mimevel.Fernwartung.Common;

namespace mimevel.Fernwartung
{
	/// <summary>
	/// COM-visible class. Read, Write and Close forward to the data connection, so Read may return
	/// fewer bytes than bufflen.
	/// </summary>
	[Guid("518C2C15-18F6-4576-9F87-0FFEE3166787")]
	class WebSocketIVConnection : IVSocket, mimevel.Fernwartung.IVirtualConnection
	{
		IFernwartungDataConnection connection;
		ArraySegment<byte> msgBufSegment = new ArraySegment<byte>(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 }, 0, 8);

		public WebSocketIVConnection(IFernwartungDataConnection connection)
		{
			this.connection = connection;
		}

		public void Close()
		{
			connection.Close();
		}

		public int Read(byte[] buff, int bufflen)
		{
			return connection.Read(buff, bufflen);
		}

		public void Write(byte[] buff, int bufflen)
		{
			connection.Write(buff, bufflen);
		}
	}
}
