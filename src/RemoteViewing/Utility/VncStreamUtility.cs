using System;
using System.IO;

namespace RemoteViewing.Utility
{
	/// <summary>
	/// Exact reads and big-endian numbers for the RFB protocol.
	/// Reads go to offset 0 of a buffer of their own: the streams under a session only read at offset 0.
	/// </summary>
	public static class VncStreamUtility
	{
		public static byte[] ReadBytes(Stream stream, int count)
		{
			var result = new byte[count];
			var chunk = new byte[Math.Min(count, 65536)];
			int done = 0;
			while (done < count)
			{
				int read = stream.Read(chunk, 0, Math.Min(chunk.Length, count - done));
				if (read <= 0)
					throw new EndOfStreamException();
				Array.Copy(chunk, 0, result, done, read);
				done += read;
			}
			return result;
		}

		public static int ReadUInt16BE(byte[] buffer, int offset)
		{
			return buffer[offset] << 8 | buffer[offset + 1];
		}

		public static int ReadInt32BE(byte[] buffer, int offset)
		{
			return buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3];
		}

		public static void WriteUInt16BE(byte[] buffer, int offset, int value)
		{
			buffer[offset] = (byte)(value >> 8);
			buffer[offset + 1] = (byte)value;
		}

		public static void WriteInt32BE(byte[] buffer, int offset, int value)
		{
			WriteUInt16BE(buffer, offset, value >> 16);
			WriteUInt16BE(buffer, offset + 2, value);
		}
	}
}
