using RemoteViewing.Utility;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;

namespace RemoteViewing.Vnc
{
	/// <summary>
	/// A view-only RFB server session over a stream: it sends what the framebuffer source captures, always Raw,
	/// and reads and drops the viewer's input.
	/// Every write is one whole message at offset 0, and reads go to offset 0, so it runs over a WebSocketStream.
	/// </summary>
	public class VncServerSession
	{
		// 32 bpp, depth 24, little-endian, true colour, max 255, shifts 16/8/0: the B, G, R, X bytes of a capture
		static readonly byte[] NativePixelFormat = { 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0 };
		const int PollInterval = 100; // ms between captures while an incremental update waits for a change

		Stream stream;
		IVncFramebufferSource framebufferSource;
		readonly object sync = new object();
		bool closed;
		PixelFormat pixelFormat = PixelFormat.Read(NativePixelFormat, 0);
		bool updateRequested, fullUpdateRequested;
		Rectangle requestedRectangle;
		byte[] lastSent;

		public void SetFramebufferSource(IVncFramebufferSource source)
		{
			framebufferSource = source;
		}

		/// <summary>
		/// Runs the session on a background thread of its own and returns.
		/// </summary>
		public void Connect(Stream stream)
		{
			this.stream = stream;
			new Thread(Run) { IsBackground = true, Name = "VNC session" }.Start();
		}

		void Run()
		{
			try
			{
				Handshake();
				new Thread(SendUpdates) { IsBackground = true, Name = "VNC session updates" }.Start();
				while (true)
					HandleMessage();
			}
			catch (Exception e)
			{
				Trace.WriteLine("VNC session ended: " + e.Message);
			}
			Close();
		}

		void Handshake()
		{
			Write(Encoding.ASCII.GetBytes("RFB 003.008\n"));
			string version = Encoding.ASCII.GetString(Read(12));
			if (version == "RFB 003.003\n")
			{
				// the server names the security type
				var securityType = new byte[4];
				VncStreamUtility.WriteInt32BE(securityType, 0, (int)AuthenticationMethod.None);
				Write(securityType);
			}
			else if (version == "RFB 003.007\n" || version == "RFB 003.008\n")
			{
				Write(new byte[] { 1, (byte)AuthenticationMethod.None });
				if (Read(1)[0] != (byte)AuthenticationMethod.None)
					throw new InvalidDataException("unsupported security type");
				if (version == "RFB 003.008\n")
					Write(new byte[4]); // SecurityResult: OK
			}
			else
				throw new InvalidDataException("unsupported protocol version " + version.TrimEnd());

			Read(1); // ClientInit: the shared flag
			var framebuffer = framebufferSource.Capture();
			var name = Encoding.UTF8.GetBytes(framebuffer.Name);
			var serverInit = new byte[24 + name.Length];
			VncStreamUtility.WriteUInt16BE(serverInit, 0, framebuffer.Width);
			VncStreamUtility.WriteUInt16BE(serverInit, 2, framebuffer.Height);
			Array.Copy(NativePixelFormat, 0, serverInit, 4, 16);
			VncStreamUtility.WriteInt32BE(serverInit, 20, name.Length);
			Array.Copy(name, 0, serverInit, 24, name.Length);
			Write(serverInit);
		}

		void HandleMessage()
		{
			int messageType = Read(1)[0];
			switch (messageType)
			{
				case 0: // SetPixelFormat
					var format = PixelFormat.Read(Read(19), 3);
					lock (sync)
						pixelFormat = format;
					break;
				case 2: // SetEncodings: read, updates are always Raw
					Read(4 * VncStreamUtility.ReadUInt16BE(Read(3), 1));
					break;
				case 3: // FramebufferUpdateRequest
					var request = Read(9);
					lock (sync)
					{
						updateRequested = true;
						fullUpdateRequested |= request[0] == 0;
						requestedRectangle = new Rectangle(VncStreamUtility.ReadUInt16BE(request, 1), VncStreamUtility.ReadUInt16BE(request, 3),
							VncStreamUtility.ReadUInt16BE(request, 5), VncStreamUtility.ReadUInt16BE(request, 7));
						Monitor.PulseAll(sync);
					}
					break;
				case 4: // KeyEvent: dropped, view-only
					Read(7);
					break;
				case 5: // PointerEvent: dropped, view-only
					Read(5);
					break;
				case 6: // ClientCutText: dropped
					Read(VncStreamUtility.ReadInt32BE(Read(7), 3));
					break;
				default:
					throw new InvalidDataException("unknown message type " + messageType);
			}
		}

		/// <summary>
		/// Answers a non-incremental request at once, an incremental one when a capture differs from the last update sent.
		/// </summary>
		void SendUpdates()
		{
			try
			{
				while (true)
				{
					Rectangle request;
					bool full;
					PixelFormat format;
					lock (sync)
					{
						while (!updateRequested && !closed)
							Monitor.Wait(sync);
						if (closed)
							return;
						request = requestedRectangle;
						full = fullUpdateRequested;
						format = pixelFormat;
					}

					var framebuffer = framebufferSource.Capture();
					if (!full && SameBytes(framebuffer.Buffer, lastSent))
					{
						Thread.Sleep(PollInterval);
						continue;
					}
					lock (sync)
						updateRequested = fullUpdateRequested = false;
					lastSent = framebuffer.Buffer;
					Write(EncodeUpdate(framebuffer, request, format));
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("VNC session ended: " + e.Message);
			}
			Close();
		}

		static byte[] EncodeUpdate(VncFramebuffer framebuffer, Rectangle request, PixelFormat format)
		{
			var r = Rectangle.Intersect(request, new Rectangle(0, 0, framebuffer.Width, framebuffer.Height));
			int bytesPerPixel = format.BitsPerPixel / 8;
			var message = new byte[16 + r.Width * r.Height * bytesPerPixel];
			// [0] FramebufferUpdate, [1] padding, one rectangle
			VncStreamUtility.WriteUInt16BE(message, 2, 1);
			VncStreamUtility.WriteUInt16BE(message, 4, r.X);
			VncStreamUtility.WriteUInt16BE(message, 6, r.Y);
			VncStreamUtility.WriteUInt16BE(message, 8, r.Width);
			VncStreamUtility.WriteUInt16BE(message, 10, r.Height);
			VncStreamUtility.WriteInt32BE(message, 12, (int)VncEncoding.Raw);
			int offset = 16;
			var pixels = framebuffer.Buffer;
			for (int y = r.Top; y < r.Bottom; y++)
			{
				for (int x = r.Left; x < r.Right; x++, offset += bytesPerPixel)
				{
					int i = y * framebuffer.Stride + x * 4;
					format.Encode(pixels[i + 2], pixels[i + 1], pixels[i], message, offset);
				}
			}
			return message;
		}

		static bool SameBytes(byte[] a, byte[] b)
		{
			if (a == null || b == null || a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		byte[] Read(int count)
		{
			return VncStreamUtility.ReadBytes(stream, count);
		}

		void Write(byte[] message)
		{
			stream.Write(message, 0, message.Length);
		}

		void Close()
		{
			lock (sync)
			{
				if (closed)
					return;
				closed = true;
				Monitor.PulseAll(sync);
			}
			try
			{
				stream.Close();
			}
			catch (IOException)
			{
				// the connection is gone already
			}
		}

		/// <summary>
		/// A true colour pixel format of 8, 16 or 32 bits a pixel, as SetPixelFormat and ServerInit carry it.
		/// </summary>
		class PixelFormat
		{
			public int BitsPerPixel, RedMax, GreenMax, BlueMax, RedShift, GreenShift, BlueShift;
			public bool BigEndian;

			public static PixelFormat Read(byte[] buffer, int offset)
			{
				int bitsPerPixel = buffer[offset];
				if (buffer[offset + 3] == 0 || (bitsPerPixel != 8 && bitsPerPixel != 16 && bitsPerPixel != 32))
					throw new InvalidDataException("unsupported pixel format: " + bitsPerPixel + " bpp, true colour " + buffer[offset + 3]);
				return new PixelFormat
				{
					BitsPerPixel = bitsPerPixel,
					BigEndian = buffer[offset + 2] != 0,
					RedMax = VncStreamUtility.ReadUInt16BE(buffer, offset + 4),
					GreenMax = VncStreamUtility.ReadUInt16BE(buffer, offset + 6),
					BlueMax = VncStreamUtility.ReadUInt16BE(buffer, offset + 8),
					RedShift = buffer[offset + 10],
					GreenShift = buffer[offset + 11],
					BlueShift = buffer[offset + 12]
				};
			}

			public void Encode(int red, int green, int blue, byte[] buffer, int offset)
			{
				int value = red * RedMax / 255 << RedShift | green * GreenMax / 255 << GreenShift | blue * BlueMax / 255 << BlueShift;
				int bytes = BitsPerPixel / 8;
				for (int i = 0; i < bytes; i++)
					buffer[offset + (BigEndian ? bytes - 1 - i : i)] = (byte)(value >> 8 * i);
			}
		}
	}
}
