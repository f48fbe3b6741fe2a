using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static mimevel.Fernwartung.Protocol;

namespace mimevel.Fernwartung
{
	/// <summary>
	/// Header byte 1. Control messages use the request/response path; remote channel data goes to a
	/// ProtocolConnection by connection id.
	/// </summary>
	public enum MessageType : byte
	{
		ControlChannelData    = 1, // Queued (bidirectional, Request/Response)
		RemoteChannelData     = 2  // Streamed (server->client->server)
	}

	/// <summary>
	/// Header byte 2. A Response is matched to its request by correlation id, not by this value.
	/// </summary>
	public enum SubMessageType : byte
	{
		Unspecified = 0xFF,
		None = 0,
		Response = 1,

		// queries
		ServerRequestsNewVNCConnection = 33,    // server asks client to open new VNC connection to a VNC server
		ServerRequestsNewVNCNetConnection = 34, // server asks client to open new VNC connection to a VNC server

		// fileupload/download
		DownloadFileFromServer = 49,
		UploadFileToServer     = 50,

		// clipboard
		NotifyServerClipboardChanged = 51,      // client notifies server of local clipboard change
		GetServerClipboard	         = 52,      // client requests clipboard content from server
		SetServerClipboard	  	     = 53,      // client sets clipboard content

		// Session management
		CloseConnection   = 54,

		// Cross-platform compatibility
		NegotiateConnectionTypes		= 55,
		ProtocolReject					= 56,
	}
	/// <summary>
	/// Multiplexes control requests, their responses and per-connection VNC data over one
	/// WebSocket. All sends take lockClientSocketWrite so frames from different threads never
	/// interleave; receiving happens only in RunMessagePump.
	/// </summary>
	public class Protocol
	{
		const int PROTOCOL_VERSION = 1;
		ClientWebSocketEx clientSocket;

		public delegate byte[] ControlMessageHandler(object sender, Message msg);
		public event ControlMessageHandler ControlMessage;
		/// <summary>
		/// Wire header, 16 bytes: [0] version, [1] MessageType, [2] SubMessageType, [3] reserved,
		/// [4..7] connection id, [8..11] payload size, [12..15] correlation id. Integers go through
		/// BitConverter, so they use the machine byte order and both ends must agree.
		/// </summary>
		public class Message
		{
			public const int MessageHeaderSize = 16;

			// Range of valid indexes in the Array is Offset->Offset+Count-1
			ArraySegment<byte> data;
			public int protocolVersion;
			public MessageType messageType;
			public SubMessageType subMessageType;
			public int connectionID;
			public int PayloadSize;
			public int MessageCorrelationID;
			/// <summary>
			/// Reads fixed offsets from seg.Offset and ignores seg.Count; the array must hold 16
			/// bytes from there or BitConverter throws.
			/// </summary>
			public void Read(ArraySegment<byte> seg)
			{
				data = seg;
				protocolVersion = seg.Array[seg.Offset+0];
				messageType     = (MessageType)(seg.Array[seg.Offset+1]);
				subMessageType  = (SubMessageType)(seg.Array[seg.Offset+2]);
				// [3] reserved
				connectionID    = BitConverter.ToInt32(seg.Array, seg.Offset+4);
				PayloadSize     = BitConverter.ToInt32(seg.Array, seg.Offset+8);
				MessageCorrelationID = BitConverter.ToInt32(seg.Array, seg.Offset+12);
			}
		}


		public class ResponseMessage
		{
			public SubMessageType controlType;
			internal byte[] payload;
		}

		/// <summary>
		/// A sent control request awaiting its Response. The semaphore starts at 0, so
		/// GetResponseAsync waits until OnReceivedResponse runs.
		/// </summary>
		class OutstandingControlMessage : MessageBuilder
		{
			SemaphoreSlim semaphore = new SemaphoreSlim(0);
			ResponseMessage responseMsg = null;
			public OutstandingControlMessage(SubMessageType controlType, int connectionID, byte[] payload)
				: base(MessageType.ControlChannelData, controlType, connectionID, payload != null ? payload.Length : 0)
			{
				if (payload != null)
					Add(payload, payload.Length);
			}

			internal void OnReceivedResponse(Protocol.Message msg, byte[] payload)
			{
				responseMsg = new ResponseMessage()
				{
					controlType = msg.subMessageType,
					payload = payload
				};
				// responseMsg is set before Release so the released waiter reads the filled value.
				semaphore.Release();
			}

			public async Task<ResponseMessage> GetResponseAsync()
			{
				await semaphore.WaitAsync();
				return responseMsg;
			}
		}

		internal async Task<string> SendControlMessage(SubMessageType controlType, int connectionID, string payload)
		{
			byte[] response = await SendControlMessage(controlType, connectionID, Encoding.UTF8.GetBytes(payload));
			return Encoding.UTF8.GetString(response);
		}

		List<OutstandingControlMessage> pendingControlMessages = new List<OutstandingControlMessage>();
		internal async Task<byte[]> SendControlMessage(SubMessageType controlType, int connectionID, byte[] payload)
		{
			var controlMessage = new OutstandingControlMessage(controlType, connectionID, payload);
			// Registered before sending so a reply arriving right after the send already finds its
			// entry.
			lock (pendingControlMessages) { 
				pendingControlMessages.Add(controlMessage);
			}
			lock (lockClientSocketWrite){
				// lock forbids await, so the send is waited synchronously; this keeps one
				// message's frames from mixing with another thread's.
				clientSocket.SendMessageAsync(controlMessage).ConfigureAwait(true).GetAwaiter().GetResult();
			}
			// Completes only when the pump sees a Response carrying this builder's
			// MessageInstance.
			var response = await controlMessage.GetResponseAsync();
			return response.payload;
		}

		/// <summary>
		/// Reuses the requester's correlation id so its pump can match the reply; data must not be
		/// null.
		/// </summary>
		internal void SendResponse(int connectionID, int correlationId, byte[] data)
		{
			var message = new MessageBuilder(MessageType.ControlChannelData, SubMessageType.Response,
				connectionID, data.Length, correlationId);
			message.Add(data, data.Length);
			lock (lockClientSocketWrite) { 
				clientSocket.SendMessageAsync(message).ConfigureAwait(true).GetAwaiter().GetResult();
			}
		}

		internal void SendMessage(MessageType type, SubMessageType subType, int connectionID, byte[] payload)
		{
			var message = new Protocol.MessageBuilder(type, subType, connectionID, payload != null ? payload.Length : 0);
			if(payload != null)
				message.Add(payload, payload.Length);
			lock (lockClientSocketWrite) {
				clientSocket.SendMessageAsync(message).ConfigureAwait(true).GetAwaiter().GetResult();
			}
		}



		object lockClientSocketRead  = new object();
		object lockClientSocketWrite = new object();
		Dictionary <int, ProtocolConnection> connections = new Dictionary<int, ProtocolConnection>();

		public Protocol(ClientWebSocketEx clientSocket)
		{
			this.clientSocket = clientSocket;
		}

		/// <summary>
		/// The pump runs on the thread pool. Any failure reaches ControlMessage as a synthetic
		/// CloseConnection with connection id 0 and correlation id 0.
		/// </summary>
		public void StartMessagePumpThread()
		{
			Task.Run(async () =>
			{
				try {
					await RunMessagePump();
				}catch(Exception e) {
					Trace.TraceError(e.Message);
					var closeMessage = new Message() {
						messageType = MessageType.ControlChannelData,
						subMessageType = SubMessageType.CloseConnection,
						PayloadSize = 0
					};
					if(ControlMessage != null)
						ControlMessage(this, closeMessage);
				}
			}).ConfigureAwait(false);
		}
		/// <summary>
		/// Reads by byte count, not by WebSocket message. A 16-byte header read stops after 16
		/// bytes even mid-message, and the payload read takes what follows, so header and payload
		/// may arrive as one message or two.
		/// </summary>
		public async Task RunMessagePump()
		{
			try { 
				var messageBuffer = new byte[Message.MessageHeaderSize];
				var messageBufferSeg = new ArraySegment<byte>(messageBuffer, 0, messageBuffer.Length);
				var msg = new Message();
				while (true) {
					var read = await clientSocket.ReceiveCompleteMessageAsync(messageBufferSeg);

					// Leaving here returns normally, so no CloseConnection is raised for this
					// case.
					if(read.CloseStatus == WebSocketCloseStatus.EndpointUnavailable) {
						break;
					}
					msg.Read(new ArraySegment<byte>(messageBuffer, 0, read.Count));
					// A negative size cannot be allocated; throwing ends the pump through the
					// CloseConnection path.
					if (msg.PayloadSize < 0)
						throw new InvalidDataException($"Invalid payload size {msg.PayloadSize}");
				
					if (msg.protocolVersion != PROTOCOL_VERSION) {
						System.Diagnostics.Debug.Assert(false, $"unknown protocol version {msg.protocolVersion}");
                        }
					else
					if (msg.messageType == MessageType.RemoteChannelData) {
						// relay to correct connection
						byte[] data = new byte[msg.PayloadSize];
						await clientSocket.ReceiveCompleteMessageAsync(new ArraySegment<byte>(data)).ConfigureAwait(true);
						ProtocolConnection connection;
						// Data for an unknown id has already been read, so dropping it keeps the
						// stream aligned on the next header.
						if (connections.TryGetValue(msg.connectionID, out connection))
							connection.AddReadData(data);
						else
							Trace.TraceWarning($"Received data for unknown connectionID. msg.connectionID={msg.connectionID}");
					}
					else
					if (msg.messageType == MessageType.ControlChannelData &&  msg.subMessageType == SubMessageType.Response) {
						OutstandingControlMessage controlMsg;
						lock (pendingControlMessages) {
							// Matched by instance id because connection ids may repeat between
							// requests; with no match, Remove(null) returns false.
							controlMsg = pendingControlMessages
									.Where(x => x.MessageInstance == msg.MessageCorrelationID)
									.FirstOrDefault();
							pendingControlMessages.Remove(controlMsg);
						}

						// Handle response to control message
						byte[] data = new byte[msg.PayloadSize];
						// No receive for an empty payload; the waiter still gets a zero-length
						// array, never null.
						if (msg.PayloadSize > 0) {
							await clientSocket.ReceiveCompleteMessageAsync(
									new ArraySegment<byte>(data)).ConfigureAwait(true);
						}

						if(controlMsg != null)
							controlMsg.OnReceivedResponse(msg, data);
						else
							Trace.TraceWarning($"Received control message for unknown connectionID or without pendingControlMessages. msg.connectionID={msg.connectionID} pendingControlMessages.Count={pendingControlMessages.Count}");
					}
					else
					if (msg.messageType == MessageType.ControlChannelData) {
						// handle control channel
						if (ControlMessage != null) {
							// Runs on the pump thread, so no further messages are read until it
							// returns. A non-null result goes back as a Response with the same
							// correlation id.
							var response = ControlMessage(this, msg);
							if (response != null)
								SendResponse(msg.connectionID, msg.MessageCorrelationID, response);
						}
					}else
						throw new Exception($"Unknown message type {msg.messageType}");
				}
			}
			catch(Exception e) {
				Trace.TraceError("RunMessagePump exception " + e.ToString());
				throw;
			}
		}
		/// <summary>
		/// Writes the header at construction; the caller must then Add exactly payloadSize bytes,
		/// which Add does not check.
		/// </summary>
		public class MessageBuilder
		{
			// static counter to create unique message ids to correlate reponses to requests, even if the connection ids mix up on server/client side.
			private static int gnNextMessageInstanceId = 3000;
			MemoryStream message;
			public readonly int MessageInstance;

			public MessageBuilder(MessageType messageType, SubMessageType subMessageType, int connectionID, int payloadSize, int correlationId = -1)
			{
				// -1 requests a fresh id. Increment returns the new value, so subtracting 1 gives
				// the old one: the first builder gets 3000, the next 3001. The counter wraps to
				// negative past int.MaxValue.
				if (correlationId == -1)
					MessageInstance = Interlocked.Increment(ref gnNextMessageInstanceId) - 1;
				else
					MessageInstance = correlationId;

				// Sized to header plus payload; a MemoryStream created with a capacity permits
				// GetBuffer in Bytes.
				message = new MemoryStream(Message.MessageHeaderSize + payloadSize);
				message.WriteByte(PROTOCOL_VERSION); // bit0..7 version
				message.WriteByte((byte)messageType);
				message.WriteByte((byte)subMessageType);
				message.WriteByte(0);          // bit24..31 reserved
				message.Write(BitConverter.GetBytes(connectionID), 0, 4);
				message.Write(BitConverter.GetBytes(payloadSize), 0, 4);
				message.Write(BitConverter.GetBytes(MessageInstance), 0, 4);
			}

			internal ArraySegment<byte> Bytes {
				get {
					// Position equals the length because the builder only appends.
					return new ArraySegment<byte>(message.GetBuffer(), 0, (int)message.Position);
				}
			}
			internal void Add(byte[] buff, int bufflen) {
				message.Write(buff, 0, bufflen);
			}
		}


		/// <summary>
		/// Under 64000 bytes, header and payload go out as one message. Otherwise the header is its
		/// own message and the payload follows as one fragmented message. For example, 150000 bytes
		/// are sent as 64000, 64000, then 22000 as the final frame; exactly 64000 sends 64000 and
		/// then an empty final frame.
		/// </summary>
		internal void WriteData(int connectionID, byte[] buff, int bufflen)
		{
			var msgHeader = new MessageBuilder(MessageType.RemoteChannelData, SubMessageType.None, connectionID, bufflen);
			if (clientSocket.ConnectionState != WebSocketState.Open)
				throw new IOException($"Websocket {clientSocket.Id} is already closed. Cant send message");

			if (bufflen < 64000)
			{
				msgHeader.Add(buff, bufflen);
				lock (lockClientSocketWrite) {
					clientSocket.SendAsync(msgHeader.Bytes).ConfigureAwait(true).GetAwaiter().GetResult();
				}
			}
			else
			{
				// The whole sequence stays in one lock so no other message starts between the
				// fragments.
				lock (lockClientSocketWrite)
				{
					clientSocket.SendAsync(msgHeader.Bytes).ConfigureAwait(true).GetAwaiter().GetResult();
					int offs = 0;
					int remaining = bufflen;
					while (true)
					{
						if (remaining < 64000)
						{
							var dataSegment = new ArraySegment<byte>(buff, offs, remaining);
							clientSocket.SendAsync(dataSegment, WebSocketMessageType.Binary, true).ConfigureAwait(true).GetAwaiter().GetResult();
							break;
						}
						else
						{
							var dataSegment = new ArraySegment<byte>(buff, offs, Math.Min(64000, remaining));
							clientSocket.SendAsync(dataSegment, WebSocketMessageType.Binary, false).ConfigureAwait(true).GetAwaiter().GetResult();
							remaining -= dataSegment.Count;
							offs += dataSegment.Count;
						}
					}
				}
			}
		}

		/// <summary>
		/// A repeated connection id throws ArgumentException from Dictionary.Add.
		/// </summary>
		public ProtocolConnection CreateChannel(int connectionID)
		{
			var conn = new ProtocolConnection(this, connectionID);
			connections.Add(connectionID, conn);
			return conn;
		}

	}

	/// <summary>
	/// One logical channel on the shared socket. The pump queues each received payload as a packet;
	/// Read hands packets out in order.
	/// </summary>
	public class ProtocolConnection : Common.IFernwartungDataConnection
	{
		Protocol protocol;
		int connectionID;
		private static ArraySegment<byte> emptyByteArraySegment = new ArraySegment<byte>();
		public ProtocolConnection(Protocol protocol, int connectionID)
		{
			this.protocol = protocol;
			this.connectionID = connectionID;
		}

		/// <summary>
		/// async void: callers cannot await it and exceptions do not reach them. CompleteAdding
		/// runs only after the CloseConnection reply or a send failure.
		/// </summary>
		public async void Close()
		{
			Trace("Protocol.Close()");
			try {
				await protocol.SendControlMessage(SubMessageType.CloseConnection, this.connectionID, (byte[])null);
			} catch (Exception) {
				// the connection is already gone: nothing to tell the relay
			}
			// Same lock as AddReadData, so no Add can follow CompleteAdding, which would throw.
			lock (packets)
				packets.CompleteAdding(); // fail waiting and future blocking reads
		}

		/// <summary>
		/// The default segment marks "no packet in progress"; == compares array, offset and count.
		/// </summary>
		private ArraySegment<byte> partiallyReadPacket = emptyByteArraySegment;
		private BlockingCollection<byte[]> packets = new BlockingCollection<byte[]>();

		public int Read(byte[] buff, int bufflen)
		{
			return Read(buff, 0, bufflen);
		}
		/// <summary>
		/// Never spans packets, so it may return fewer than bufflen. With a 10-byte packet, Read(4)
		/// gives 4 and keeps 6; Read(8) then gives 6.
		/// </summary>
		private int Read(byte[] buff, int offset, int bufflen)
		{
			/* if there is no current packet, read one blocking */
			if (partiallyReadPacket == emptyByteArraySegment)
			{
				lock (this)
				{
					try
					{
						// Blocks until a packet arrives; after CompleteAdding on an empty queue it
						// throws InvalidOperationException.
						byte[] packet = packets.Take();
						partiallyReadPacket = new ArraySegment<byte>(packet);
					}
					catch (Exception ex)
					{
						// Turned into IOException for stream callers; the inner exception is not
						// kept.
						throw new IOException(ex.Message);
					}
				}
			}

			if (bufflen < partiallyReadPacket.Count)
			{
				Trace($"read buflen={bufflen} packet.length={partiallyReadPacket.Count}");
				Array.Copy(partiallyReadPacket.Array, partiallyReadPacket.Offset, buff, offset, bufflen);
				partiallyReadPacket = new ArraySegment<byte>(partiallyReadPacket.Array, partiallyReadPacket.Offset + bufflen, partiallyReadPacket.Count - bufflen);
				return bufflen;
			}
			else if (bufflen == partiallyReadPacket.Count)
			{
				Trace($"read buflen={bufflen}");
				Array.Copy(partiallyReadPacket.Array, partiallyReadPacket.Offset, buff, offset, bufflen);
				partiallyReadPacket = emptyByteArraySegment;
				return bufflen;
			}
			else
			{
				Trace($"read buflen={bufflen} mixed buffer read");
				int packetLen = partiallyReadPacket.Count;
				Array.Copy(partiallyReadPacket.Array, partiallyReadPacket.Offset, buff, offset, packetLen);
				partiallyReadPacket = emptyByteArraySegment;
				return packetLen;
			}
		}
		public void Write(byte[] buff, int bufflen) { 
			protocol.WriteData(connectionID, buff, bufflen);
		}

		internal void Trace(string message)
		{
			
		}

		/// <summary>
		/// Called on the pump thread; packets arriving after Close are dropped.
		/// </summary>
		internal void AddReadData(byte[] data)
		{
			lock (packets)
			{
				if (!packets.IsAddingCompleted)
					packets.Add(data);
			}
		}
	}
}
