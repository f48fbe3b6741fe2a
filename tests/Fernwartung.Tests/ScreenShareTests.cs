/*
 * Tests screen sharing end to end. A ColouredScreen gives a known capture,
 * RemoteVncNetServerSession serves it, and a viewer written out byte by byte checks each RFB
 * message. One test runs the whole client path through a TestRelay; the others talk to a session
 * over loopback TCP to check pixel format conversion, clipping, incremental updates, dropped input
 * and the end of a session.
 */
using mimevel.Fernwartung;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Fernwartung.Tests
{
	public class ScreenShareTests
	{
		static readonly Color Yellow = Color.FromArgb(255, 255, 0);

		static int BE16(byte[] b, int offset) => b[offset] << 8 | b[offset + 1];

		/// <summary>
		/// Builds a FramebufferUpdateRequest: type 3, the incremental flag, then x, y, width and
		/// height as big-endian 16-bit values.
		/// </summary>
		static byte[] UpdateRequest(bool incremental, int x, int y, int width, int height)
		{
			return new byte[] { 3, (byte)(incremental ? 1 : 0), (byte)(x >> 8), (byte)x, (byte)(y >> 8), (byte)y,
				(byte)(width >> 8), (byte)width, (byte)(height >> 8), (byte)height };
		}

		[Fact]
		public async Task ConnectSharesTheScreenWithTheAgentsViewerThroughTheRelay()
		{
			using (new ColouredScreen(Yellow))
			using (var relay = await TestRelay.Start())
			{
				// the client: the steps of FernwartungMainWindow.Connect(supportUserName, userInfo)
				var client = Task.Run(async () => {
					var response = await relay.Client.ReceiveString();
					int connectionID = int.Parse(response.Split(':')[1]);
					var proto = new Protocol(relay.Client);
					_ = Task.Run(() => proto.RunMessagePump());
					var negotiateResponse = await proto.SendControlMessage(SubMessageType.NegotiateConnectionTypes, connectionID, new byte[] { 33, 34 });
					// The first byte of the answer picks the connection type, which then becomes
					// the subtype of the next request.
					var connectionType = (SubMessageType)negotiateResponse[0];
					var newConnectionResponse = await proto.SendControlMessage(connectionType, connectionID, "Benutzer: kunde");
					Assert.StartsWith("OK:", newConnectionResponse);
					// From here the session reads and writes the channel, and the relay sees its
					// bytes as RemoteChannelData payloads.
					var connection = new WebSocketStream(proto.CreateChannel(connectionID));
					new RemoteVncNetServerSession().Connect(connection, true);
				});

				// the relay
				await relay.SendText("OK:" + TestRelay.ConnectionID);
				var negotiate = await relay.Receive();
				Assert.Equal(SubMessageType.NegotiateConnectionTypes, negotiate.SubType);
				Assert.Equal(new byte[] { 33, 34 }, negotiate.Payload);
				await relay.Answer(negotiate, new byte[] { (byte)SubMessageType.ServerRequestsNewVNCNetConnection });
				var request = await relay.Receive();
				Assert.Equal(SubMessageType.ServerRequestsNewVNCNetConnection, request.SubType);
				Assert.Equal("Benutzer: kunde", Encoding.UTF8.GetString(request.Payload));
				await relay.Answer(request, Encoding.UTF8.GetBytes("OK:"));
				// The client task ends once the session has started, since Connect returns at once
				// and the session runs on its own thread.
				await TestRelay.Within(client);

				// the agent's viewer behind the relay, RFB 3.8
				Assert.Equal("RFB 003.008\n", Encoding.ASCII.GetString(await relay.ReadChannel(12)));
				await relay.WriteChannel(Encoding.ASCII.GetBytes("RFB 003.008\n"));
				Assert.Equal(new byte[] { 1, 1 }, await relay.ReadChannel(2)); // one security type: None
				await relay.WriteChannel(new byte[] { 1 });
				Assert.Equal(new byte[4], await relay.ReadChannel(4)); // SecurityResult OK
				await relay.WriteChannel(new byte[] { 1 }); // ClientInit
				var serverInit = await relay.ReadChannel(24);
				int width = BE16(serverInit, 0), height = BE16(serverInit, 2);
				Assert.Equal(ColouredScreen.Bounds.Size, new Size(width, height));
				// Bytes 4 to 16 of ServerInit are the pixel format without its padding: 32 bpp,
				// depth 24, little-endian, true colour, maxima 255 and shifts 16, 8, 0.
				Assert.Equal(new byte[] { 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0 }, serverInit.Skip(4).Take(13));
				// The name length is the big-endian 32-bit value at byte 20; its low 16 bits are
				// read here.
				await relay.ReadChannel(BE16(serverInit, 22)); // the name

				await relay.WriteChannel(UpdateRequest(false, 0, 0, width, height));
				var update = await relay.ReadChannel(16);
				Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0, 0, 0 }, update.Take(8));
				Assert.Equal(width, BE16(update, 8));
				Assert.Equal(height, BE16(update, 10));
				var pixels = await relay.ReadChannel(width * height * 4);
				// This is the byte offset of the middle pixel, with rows of width pixels at 4
				// bytes each; for a 1024 x 768 screen it is (384 * 1024 + 512) * 4 = 1574912.
				int centre = (height / 2 * width + width / 2) * 4;
				Assert.Equal(new byte[] { 0, 255, 255 }, pixels.Skip(centre).Take(3)); // B, G, R
			}
		}

		/// <summary>
		/// A viewer on a loopback TCP connection to a session of RemoteVncNetServerSession
		/// </summary>
		sealed class TcpViewer : IDisposable
		{
			readonly TcpClient client = new TcpClient();
			readonly NetworkStream stream;
			readonly ByteReader reader;

			public TcpViewer()
			{
				// Port 0 lets the system choose a free port; the session gets the accepted end and
				// the viewer keeps the connecting end.
				var listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				client.Connect((IPEndPoint)listener.LocalEndpoint);
				new RemoteVncNetServerSession().Connect(listener.AcceptTcpClient().GetStream(), true);
				listener.Stop();
				stream = client.GetStream();
				// Each chunk is whatever one ReadAsync returned; zero bytes means the session
				// closed the connection.
				reader = new ByteReader(async () => {
					var buffer = new byte[65536];
					int read = await stream.ReadAsync(buffer, 0, buffer.Length);
					if (read == 0)
						throw new EndOfStreamException();
					return buffer.Take(read).ToArray();
				});
			}

			public bool DataAvailable => stream.DataAvailable;
			public Task<byte[]> Read(int count) => reader.Read(count);
			public void Write(params byte[] data) => stream.Write(data, 0, data.Length);

			/// <summary>
			/// RFB 3.3 up to ServerInit; returns the screen's width and height
			/// </summary>
			public async Task<Size> Handshake33()
			{
				Assert.Equal("RFB 003.008\n", Encoding.ASCII.GetString(await Read(12)));
				Write(Encoding.ASCII.GetBytes("RFB 003.003\n"));
				// For 3.3 the server writes the security type as a big-endian 32-bit number and
				// reads no choice back.
				Assert.Equal(new byte[] { 0, 0, 0, 1 }, await Read(4)); // the server names security type None
				Write(1); // ClientInit
				var serverInit = await Read(24);
				await Read(serverInit[23]);
				return new Size(BE16(serverInit, 0), BE16(serverInit, 2));
			}

			public void Dispose() => client.Close();
		}

		[Fact]
		public async Task ServerAnswersRfb33ViewerInItsPixelFormatAndDropsInput()
		{
			using (var screen = new ColouredScreen(Yellow))
			using (var viewer = new TcpViewer())
			{
				var size = await viewer.Handshake33();
				Assert.Equal(ColouredScreen.Bounds.Size, size);

				viewer.Write(4, 1, 0, 0, 0, 0, 0, 0x41); // KeyEvent 'A': dropped
				// Type 0 and three padding bytes, then 16 bpp, depth 16, big-endian, true colour,
				// maxima 31, 63, 31 and shifts 11, 5, 0.
				viewer.Write(0, 0, 0, 0, 16, 16, 1, 1, 0, 31, 0, 63, 0, 31, 11, 5, 0, 0, 0, 0); // SetPixelFormat: RGB565, big-endian
				// Type 2, padding, a count of 1 and one 4-byte encoding, which the session reads
				// and ignores.
				viewer.Write(2, 0, 0, 1, 0, 0, 0, 0); // SetEncodings: Raw
				viewer.Write(UpdateRequest(false, size.Width - 2, 0, 10, 3)); // clipped to the screen: 2 x 3

				var update = await viewer.Read(16);
				Assert.Equal(new byte[] { 0, 0, 0, 1 }, update.Take(4));
				Assert.Equal(new[] { size.Width - 2, 0, 2, 3 }, new[] { BE16(update, 4), BE16(update, 6), BE16(update, 8), BE16(update, 10) });
				// Yellow's red 255 becomes 255 * 31 / 255 = 31 and its green becomes 63, with blue
				// 0; that gives 0xF800 | 0x07E0 = 0xFFE0, sent high byte first, for 2 x 3 = 6
				// pixels of 2 bytes each.
				Assert.Equal(Enumerable.Repeat(new byte[] { 0xFF, 0xE0 }, 6).SelectMany(x => x), await viewer.Read(2 * 6)); // yellow, 31 << 11 | 63 << 5

				// a non-incremental request is answered at once, an incremental one when the screen changes
				viewer.Write(UpdateRequest(false, 0, 0, 1, 1));
				Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 1, 0, 0, 0, 0, 0xFF, 0xE0 }, await viewer.Read(18));
				viewer.Write(UpdateRequest(true, 0, 0, 1, 1));
				// The capture matches the last update sent, so the session keeps polling every 100
				// ms without writing anything.
				await Task.Delay(500);
				Assert.False(viewer.DataAvailable);
				screen.SetColour(Color.FromArgb(0, 0, 255));
				// The form turns blue, the next capture differs, and the waiting incremental
				// request is answered: blue 255 becomes 31, sent as 0x00 0x1F.
				Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 1, 0, 0, 0, 0, 0x00, 0x1F }, await viewer.Read(18));
			}
		}

		[Fact]
		public async Task UnknownMessageTypeEndsTheSession()
		{
			using (var viewer = new TcpViewer())
			{
				await viewer.Handshake33();
				viewer.Write(99);
				// Type 99 makes the session throw and close the stream, so the viewer's next read
				// gets zero bytes.
				await Assert.ThrowsAsync<EndOfStreamException>(() => viewer.Read(1)); // the session closed the connection
			}
		}
	}
}
