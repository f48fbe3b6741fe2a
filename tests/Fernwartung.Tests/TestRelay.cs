/*
 * Stands in for the relay gateway: it accepts one WebSocket on loopback, answers the upgrade
 * itself, and hands the client end to a ClientWebSocketEx. A relay message has a 16-byte header: a
 * first byte of 1, then type and subtype, then connection ID, payload length and correlation ID as
 * BitConverter 32-bit values. Two ByteReaders sit on the relay socket, one over raw WebSocket
 * messages for whole relay messages and one over RemoteChannelData payloads for the channel's byte
 * stream.
 */
using mimevel.Fernwartung;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Fernwartung.Tests
{
	/// <summary>
	/// A message of the relay protocol as the relay sees it: 16-byte little-endian header, then the payload.
	/// </summary>
	class RelayMessage
	{
		public MessageType Type;
		public SubMessageType SubType;
		public int ConnectionID, CorrelationID;
		public byte[] Payload;
	}

	/// <summary>
	/// Exact reads from a source that hands out its bytes in chunks of any size
	/// </summary>
	class ByteReader
	{
		readonly Func<Task<byte[]>> nextChunk;
		/// <summary>
		/// The unread rest of the last chunk starts at offset; the empty start makes the first Read
		/// fetch a chunk.
		/// </summary>
		byte[] chunk = new byte[0];
		int offset;

		public ByteReader(Func<Task<byte[]>> nextChunk)
		{
			this.nextChunk = nextChunk;
		}

		public async Task<byte[]> Read(int count)
		{
			var result = new byte[count];
			for (int done = 0; done < count; )
			{
				// A chunk is fetched only when the current one is used up, so any bytes left over
				// stay for the next Read.
				if (offset == chunk.Length)
				{
					var next = nextChunk();
					await TestRelay.Within(next);
					chunk = await next;
					offset = 0;
				}
				// For an empty chunk n is 0 and the loop fetches again. For example, Read(16) over
				// chunks of 10 and 30 bytes takes 10, then 6, and leaves 24.
				int n = Math.Min(count - done, chunk.Length - offset);
				Array.Copy(chunk, offset, result, done, n);
				offset += n;
				done += n;
			}
			return result;
		}
	}

	/// <summary>
	/// The relay gateway's end of one WebSocket on loopback, and the client's ClientWebSocketEx connected to it.
	/// </summary>
	sealed class TestRelay : IDisposable
	{
		public const int ConnectionID = 7;
		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		public WebSocket Socket;
		public ClientWebSocketEx Client;
		readonly ByteReader received, channel;

		TestRelay()
		{
			received = new ByteReader(NextWebSocketMessage);
			channel = new ByteReader(NextChannelPacket);
		}

		public static async Task<TestRelay> Start()
		{
			var relay = new TestRelay();
			relay.listener.Start();
			// Accept starts before ConnectAsync, which only completes after the 101 response that
			// Accept writes.
			var accepted = relay.Accept();
			var socket = new ClientWebSocket();
			socket.Options.SetBuffer(65000, 65000);
			await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + ((IPEndPoint)relay.listener.LocalEndpoint).Port + "/gateway/Connect/agent"), CancellationToken.None);
			relay.Client = new ClientWebSocketEx(socket, "Fernwartung Connection");
			// Accept sets Socket, so it is awaited before the relay is handed out.
			await accepted;
			return relay;
		}

		async Task Accept()
		{
			var stream = (await listener.AcceptTcpClientAsync()).GetStream();
			var request = new StringBuilder();
			// This reads the HTTP upgrade request one byte at a time up to the blank line, so no
			// byte of the WebSocket stream after it is consumed.
			while (!request.ToString().EndsWith("\r\n\r\n"))
				request.Append((char)stream.ReadByte());
			var key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
			// The accept value is the Base64 SHA-1 of the key plus the WebSocket handshake's fixed
			// GUID; ClientWebSocket rejects the upgrade if it does not match.
			var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
			var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
			await stream.WriteAsync(response, 0, response.Length);
			// With isServer set to true, frames sent from the relay side go unmasked; the
			// keep-alive interval is 30 s.
			Socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
		}

		public Task SendText(string text)
		{
			return Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
		}

		public static byte[] Build(MessageType type, SubMessageType subType, int connectionID, int correlationID, byte[] payload)
		{
			var message = new byte[16 + payload.Length];
			message[0] = 1;
			message[1] = (byte)type;
			message[2] = (byte)subType;
			BitConverter.GetBytes(connectionID).CopyTo(message, 4);
			// Byte 3 stays 0, and the numbers are in BitConverter's byte order.
			BitConverter.GetBytes(payload.Length).CopyTo(message, 8);
			BitConverter.GetBytes(correlationID).CopyTo(message, 12);
			payload.CopyTo(message, 16);
			return message;
		}

		public Task Send(MessageType type, SubMessageType subType, int correlationID, byte[] payload)
		{
			return Socket.SendAsync(new ArraySegment<byte>(Build(type, subType, ConnectionID, correlationID, payload)), WebSocketMessageType.Binary, true, CancellationToken.None);
		}

		public Task Answer(RelayMessage request, byte[] payload)
		{
			return Send(MessageType.ControlChannelData, SubMessageType.Response, request.CorrelationID, payload);
		}

		public async Task<RelayMessage> Receive()
		{
			var header = await received.Read(16);
			Assert.Equal(1, header[0]);
			return new RelayMessage {
				Type = (MessageType)header[1],
				SubType = (SubMessageType)header[2],
				ConnectionID = BitConverter.ToInt32(header, 4),
				CorrelationID = BitConverter.ToInt32(header, 12),
				Payload = await received.Read(BitConverter.ToInt32(header, 8))
			};
		}

		async Task<byte[]> NextWebSocketMessage()
		{
			// A message larger than the buffer arrives over several calls, and each piece is just
			// another chunk for the ByteReader.
			var buffer = new byte[100000];
			var read = await Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
			if (read.MessageType == WebSocketMessageType.Close)
				throw new EndOfStreamException();
			return buffer.Take(read.Count).ToArray();
		}

		async Task<byte[]> NextChannelPacket()
		{
			// Each channel packet is one whole relay message, and it must be RemoteChannelData for
			// connection 7.
			var message = await Receive();
			Assert.Equal(MessageType.RemoteChannelData, message.Type);
			Assert.Equal(ConnectionID, message.ConnectionID);
			return message.Payload;
		}

		/// <summary>
		/// Reads what the client sends on the channel, as the agent's viewer behind the relay
		/// </summary>
		public Task<byte[]> ReadChannel(int count)
		{
			return channel.Read(count);
		}

		public Task WriteChannel(byte[] data)
		{
			// Channel data from the viewer goes out with correlation ID 0.
			return Send(MessageType.RemoteChannelData, SubMessageType.None, 0, data);
		}

		/// <summary>
		/// Fails the test when the task has not ended in 10 s, instead of hanging
		/// </summary>
		public static async Task Within(Task task)
		{
			// WhenAny returns whichever task finished first. If the 10 s delay wins, Assert.Same
			// fails; otherwise awaiting the task passes on any exception it holds.
			Assert.Same(task, await Task.WhenAny(task, Task.Delay(10000)));
			await task;
		}

		public void Dispose()
		{
			listener.Stop();
			Socket?.Dispose();
		}
	}
}
