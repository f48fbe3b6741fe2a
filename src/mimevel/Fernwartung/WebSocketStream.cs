using System;
using System.IO;
using System.Diagnostics;
using System.Net.WebSockets;

namespace mimevel.Fernwartung
{
	/// <summary>
	/// Stream view of a data connection. Only Read, Write and Close work; the Can* properties throw
	/// instead of returning false, so callers that probe them fail.
	/// </summary>
	class WebSocketStream : Stream, mimevel.Fernwartung.IVirtualConnection
	{
		Common.IFernwartungDataConnection connection;
		public WebSocketStream(Common.IFernwartungDataConnection connection)
		{
			this.connection = connection;
		}
		public override void Close()
		{
			try
			{
				connection.Close();
			}
			catch (WebSocketException e)
			{
				throw new IOException(e.Message, e);
			}
		}
		public override bool CanRead => throw new NotSupportedException();

		public override bool CanSeek => throw new NotSupportedException();

		public override bool CanWrite => throw new NotSupportedException();

		public override long Length => throw new NotSupportedException();

		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		public override void Flush()
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// The data connection always fills from index 0. Unlike Debug.Assert, Trace.Assert
			// stays in builds with TRACE defined.
			Trace.Assert(offset == 0);
			try
			{
				// Returns at most one queued packet, so the result may be less than count.
				return connection.Read(buffer, count);
			}
			catch (WebSocketException e)
			{
				throw new IOException(e.Message, e);
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			Trace.Assert(offset == 0);
			try
			{
				connection.Write(buffer, count);
			}
			catch (WebSocketException e)
			{
				throw new IOException(e.Message, e);
			}
		}
	}
}
