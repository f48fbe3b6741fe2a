using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace mimevel.Fernwartung
{
	[DebuggerDisplay("{Id}")]
	public class WebSocketEx
	{
		internal const string BaseUrl = "wss://relay.example/gateway";
		public const string HttpsBaseUrl = "https://relay.example";
		public const string ApiV1BaseUrl = "https://relay.example/api/v1";

		static int mNextInstanceId = 1;
		static string ProcessName = Process.GetCurrentProcess().ProcessName;

		/// <summary>
		/// Per-process counter used only to label Id; the first instance is #1.
		/// </summary>
		private int mInstanceId = mNextInstanceId++;
		public string Id {
			get {
				return this.name + "#" + mInstanceId;
			}
		}
		
		public static WebSocketEx Wrap(WebSocket socket, TaskCompletionSource<object> socketFinishedTcs, string name)
		{
			return new WebSocketEx(socket, socketFinishedTcs, name);
		}

		private string name = "WebSocketEx";
		protected CancellationToken cancellationToken = CancellationToken.None;
		WebSocket socket;
		TaskCompletionSource<object> socketFinishedTcs;
		protected WebSocketEx() { }
		public WebSocketEx(WebSocket socket, TaskCompletionSource<object> socketFinishedTcs, string name)
		{
			this.socket = socket;
			this.socketFinishedTcs = socketFinishedTcs;
			this.name = name;
		}

		public void SendString(string message)
		{
			SendString(message, cancellationToken);
		}
		/// <summary>
		/// Blocks the caller until the send completes.
		/// </summary>
		private void SendString(string message, CancellationToken token)
		{
			socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)),
			  WebSocketMessageType.Text,
				true, token).ConfigureAwait(true).GetAwaiter().GetResult();
		}
		public async Task<string> ReceiveString()
		{
			return await ReceiveString(cancellationToken).ConfigureAwait(true);
		}
		/// <summary>
		/// Frames are gathered until EndOfMessage and decoded once, so a UTF-8 character split
		/// across frames still decodes.
		/// </summary>
		private async Task<string> ReceiveString(CancellationToken token)
		{
			var buffer = new byte[4096];
			var message = new MemoryStream();
			WebSocketReceiveResult result;
			do {
				result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
				message.Write(buffer, 0, result.Count);
			} while (!result.EndOfMessage);
			return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
		}
		/// <summary>
		/// Without DEBUG_PROTOCOL defined, calls and their argument expressions are removed at
		/// compile time.
		/// </summary>
		[Conditional("DEBUG_PROTOCOL")]
		internal void Trace(string message)
		{
			System.Diagnostics.Trace.WriteLine(message);
		}

		/// <summary>
		/// Fills data until it is full or the message ends; the rest of a longer message stays for
		/// the next call. A result built from several reads is marked EndOfMessage, while a single
		/// read that fills data is returned unchanged. For example, a 516-byte message read into 16
		/// bytes returns 16, and a 500-byte read then gets the rest.
		/// </summary>
		public async Task<WebSocketReceiveResult> ReceiveCompleteMessageAsync(ArraySegment<byte> data)
		{
			var result = await socket.ReceiveAsync(data, cancellationToken);
			if(result.Count < data.Count && !result.EndOfMessage) {
				int dataRead = result.Count;
				while(!result.EndOfMessage && dataRead < data.Count) {
					// Need to read continuation message
					var tmpSegment = new ArraySegment<byte>(data.Array, data.Offset + dataRead,
							data.Count - dataRead);
					result = await socket.ReceiveAsync(tmpSegment, cancellationToken);
					dataRead += result.Count;
				}
				// transform to a singular message that is complete
				result = new WebSocketReceiveResult(
						dataRead, result.MessageType, true);
			}
			return result;
		}

		public async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> data)
		{
			return await socket.ReceiveAsync(data, cancellationToken);
		}
		public Task SendAsync(ArraySegment<byte> data)
		{
			return socket.SendAsync(data, WebSocketMessageType.Binary, true, cancellationToken);
		}
		public Task SendAsync(ArraySegment<byte> data, WebSocketMessageType messageType, bool endOfMessage)
		{
			return socket.SendAsync(data, messageType, endOfMessage, cancellationToken);
		}

		[Conditional("DEBUG_PROTOCOL")]
		private void TraceAsyncData(string message)
		{
			Trace(message);
		}

		public WebSocketState ConnectionState => socket.State;

		public void Close(WebSocketCloseStatus status, string message)
		{
			// see http://msdn.microsoft.com/en-us/library/windows/apps/windows.networking.sockets.messagewebsocket.close.aspx : If the message is larger than 123 bytes, or the control code is not specified, an ArgumentException will be thrown.
			try
			{
				socket.CloseAsync(status, message, cancellationToken).ConfigureAwait(true).GetAwaiter().GetResult();
			}
			catch (Exception e) 
			{
				// when closing, we call this twice
				// skip this here (log for debugging)
			}

			// Completed even if CloseAsync failed; TrySetResult makes a second Close harmless.
			if(socketFinishedTcs != null)
				socketFinishedTcs.TrySetResult(null);
		}

		internal void SendResponse(string msg)
		{
			SendString(msg);
		}
	}

	public class ClientWebSocketEx : WebSocketEx
	{
		public ClientWebSocketEx(WebSocket socket, string name)
			: base(socket, null, name)
		{
		}
		static ICredentials proxyCredentials;
		public static void SetProxyCredentials(ICredentials credentials)
		{
			proxyCredentials = credentials;
		}

		public static async Task<ClientWebSocketEx> ConnectRemoteAssistance(string actionPath, string description)
		{
			var clientSocket = new ClientWebSocket();
			// Applies only to sockets created after SetProxyCredentials.
			if (proxyCredentials != null)
				clientSocket.Options.Proxy.Credentials = proxyCredentials;
			// The 65000-byte send and receive buffers exceed the 64000-byte data frames of
			// Protocol.WriteData.
			clientSocket.Options.SetBuffer(65000, 65000);
			await clientSocket.ConnectAsync(
				new Uri(WebSocketEx.BaseUrl + actionPath), CancellationToken.None);
			return new ClientWebSocketEx(clientSocket, description);
		}

		internal Task SendMessageAsync(Protocol.MessageBuilder message)
		{
			// Header and payload go out together as one binary message.
			return SendAsync(message.Bytes);
		}
	}


}
