/*
 * Tests Protocol against a TestRelay. The relay end writes and reads raw relay messages, while the
 * pump from StartProtocol sends each one to the handler, to a SendControlMessage task by
 * correlation ID, or to a channel's Read. Every wait goes through TestRelay.Within, so a message
 * that never comes fails the test after 10 s instead of hanging it.
 */
using mimevel.Fernwartung;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Fernwartung.Tests
{
	public class RelayProtocolTests
	{
		/// <summary>
		/// The handler is attached before the pump starts, so no incoming control message can reach
		/// the pump before the handler is there.
		/// </summary>
		static Protocol StartProtocol(TestRelay relay, Protocol.ControlMessageHandler handler = null)
		{
			var proto = new Protocol(relay.Client);
			if (handler != null)
				proto.ControlMessage += handler;
			_ = Task.Run(() => proto.RunMessagePump());
			return proto;
		}

		[Fact]
		public async Task ControlMessagesAreAnsweredByCorrelationId()
		{
			using (var relay = await TestRelay.Start())
			{
				// a reply text longer than one receive buffer, with multi-byte characters
				var text = string.Concat(Enumerable.Repeat("Verbindung für Kunde ", 300));
				// The text is sent before any pump runs, so ReceiveString on the client reads it.
				// Each repeat is 22 UTF-8 bytes because 'ü' takes two, giving 6600 bytes in all.
				await relay.SendText(text);
				Assert.Equal(text, await relay.Client.ReceiveString());

				var handled = SubMessageType.Unspecified;
				var proto = StartProtocol(relay, (sender, msg) => { handled = msg.subMessageType; return Tools.ToBytes("OK"); });

				// remote close: the agent hangs up, the handler's bytes go back as the response
				await relay.Send(MessageType.ControlChannelData, SubMessageType.CloseConnection, 4242, new byte[0]);
				var response = await relay.Receive();
				Assert.Equal(SubMessageType.CloseConnection, handled);
				// The response keeps the request's correlation ID 4242 and the relay's connection
				// ID, with subtype Response.
				Assert.Equal((MessageType.ControlChannelData, SubMessageType.Response, TestRelay.ConnectionID, 4242),
					(response.Type, response.SubType, response.ConnectionID, response.CorrelationID));
				Assert.Equal("OK", Encoding.UTF8.GetString(response.Payload));

				// two requests outstanding, answered in reverse order
				var first = proto.SendControlMessage(SubMessageType.GetServerClipboard, TestRelay.ConnectionID, "first");
				var second = proto.SendControlMessage(SubMessageType.GetServerClipboard, TestRelay.ConnectionID, "second");
				var firstRequest = await relay.Receive();
				// The relay answers the second request first and then the first; each task must
				// still get the answer that carries its own correlation ID.
				foreach (var request in new[] { await relay.Receive(), firstRequest })
					await relay.Answer(request, Encoding.UTF8.GetBytes("answer to " + Encoding.UTF8.GetString(request.Payload)));
				await TestRelay.Within(Task.WhenAll(first, second));
				Assert.Equal(new[] { "answer to first", "answer to second" }, new[] { await first, await second });

				// an empty answer is delivered too
				var empty = proto.SendControlMessage(SubMessageType.CloseConnection, TestRelay.ConnectionID, (byte[])null);
				await relay.Answer(await relay.Receive(), new byte[0]);
				await TestRelay.Within(empty);
				Assert.Empty(await empty);
			}
		}

		[Fact]
		public async Task ChannelReadsPacketsInOrderAndFailsOnceClosed()
		{
			using (var relay = await TestRelay.Start())
			{
				var channel = StartProtocol(relay).CreateChannel(TestRelay.ConnectionID);

				// one packet in three WebSocket frames, read in pieces smaller than the packet
				var payload = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
				var message = TestRelay.Build(MessageType.RemoteChannelData, SubMessageType.None, TestRelay.ConnectionID, 0, payload);
				// The 10016-byte message goes out as frames of 3000, 4000 and 3016 bytes, with
				// only the last marked end of message, so the payload crosses frame boundaries.
				foreach (var (offset, count) in new[] { (0, 3000), (3000, 4000), (7000, message.Length - 7000) })
					await relay.Socket.SendAsync(new ArraySegment<byte>(message, offset, count), WebSocketMessageType.Binary, offset == 7000, CancellationToken.None);
				var buffer = new byte[3000];
				// Read returns how many bytes it filled, at most 3000 here; the loop gathers them
				// until all 10000 have arrived.
				var read = Task.Run(() => {
					var received = new List<byte>();
					while (received.Count < payload.Length)
						received.AddRange(buffer.Take(channel.Read(buffer, buffer.Length)));
					return received;
				});
				await TestRelay.Within(read);
				Assert.Equal(payload, await read);

				// disconnect: Close sends CloseConnection; once answered, a waiting read and later reads fail
				var waitingRead = Task.Run(() => channel.Read(buffer, buffer.Length));
				channel.Close();
				var close = await relay.Receive();
				Assert.Equal((MessageType.ControlChannelData, SubMessageType.CloseConnection, TestRelay.ConnectionID), (close.Type, close.SubType, close.ConnectionID));
				await relay.Answer(close, Tools.ToBytes("OK"));
				await Assert.ThrowsAsync<IOException>(() => TestRelay.Within(waitingRead));
				Assert.Throws<IOException>(() => channel.Read(buffer, buffer.Length));
			}
		}

		[Fact]
		public async Task AfterTheRelayHangsUpRequestsFailAndCloseEndsReads()
		{
			using (var relay = await TestRelay.Start())
			{
				var proto = new Protocol(relay.Client);
				var pump = Task.Run(() => proto.RunMessagePump());
				var channel = proto.CreateChannel(TestRelay.ConnectionID);
				var buffer = new byte[16];
				var waitingRead = Task.Run(() => channel.Read(buffer, buffer.Length));

				// the relay drops the connection; its side is closed twice after that
				relay.Socket.Abort();
				var finished = new TaskCompletionSource<object>();
				var relaySide = WebSocketEx.Wrap(relay.Socket, finished, "relay");
				relaySide.Close(WebSocketCloseStatus.NormalClosure, "");
				relaySide.Close(WebSocketCloseStatus.NormalClosure, "");
				// The test expects both Close calls to return without throwing, and the completion
				// source passed to Wrap to be completed.
				Assert.True(finished.Task.IsCompleted);

				// This waits up to 10 s for the pump to end; a timeout is not a failure here,
				// because the state check below decides.
				await Task.WhenAny(pump, Task.Delay(10000));
				Assert.NotEqual(WebSocketState.Open, relay.Client.ConnectionState);
				// With the socket gone, a new control request must fail with WebSocketException
				// instead of waiting for an answer.
				await Assert.ThrowsAsync<WebSocketException>(() => TestRelay.Within(
					proto.SendControlMessage(SubMessageType.GetServerClipboard, TestRelay.ConnectionID, "clipboard")));
				// Close must end the read that has been blocked since before the abort, with
				// IOException.
				channel.Close();
				await Assert.ThrowsAsync<IOException>(() => TestRelay.Within(waitingRead));
			}
		}
	}
}
