using System;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;
using Newtonsoft.Json.Linq;

namespace BRIVERIA.Galteno {
	class WebSocketRelayConnector : GaltenoLog {
		ClientWebSocketWrapper _ws;

		SemaphoreSlim _wsSem = new SemaphoreSlim(1);

		object _rcvBytesLock = new object();
		object _sntBytesLock = new object();
		ulong _receivedBytes = 0;
		ulong _sentBytes = 0;

		int _seq = 0;

		public string Ticket { get; private set; }
		public string Target { get; private set; }
		public string SubProtocol { get; private set; }
		public bool IsReady { get { return (_ws != null && _ws.State == WebSocketState.Open); } }
		public WebSocketState State { get { return _ws != null ? _ws.State : WebSocketState.None; } }

		private event EventHandler<WebSocketDataEventArgs> OnReceived;


		public WebSocketRelayConnector() {
			Ticket = string.Empty;
			Target = string.Empty;
		}

		private async void CloseInternal() {
			if (_ws != null) {
				await _ws.CloseAsync();
			}
		}

		public void Close() {
			_wsSem.Wait();
			try {
				CloseInternal();
			}
			finally {
				_wsSem.Release();
			}
		}

		/// <param name="serverUrl">A server URL</param>
		/// <returns>return true if success, otherwise false</returns>
		public async Task<bool> CreateRdpRelayConnectionAsync(string serverUrl, string linkName, string ticket, string ticketcode, string target, int rdpRole) {
			try {
				Ticket = ticket;
				Target = target;
				SubProtocol = "RdpRelay-1.1";

				string relayServer = string.Empty;
				if(serverUrl.StartsWith("https://"))
					relayServer = "wss" + serverUrl.Remove(0, 5) + "/rconn_" + ticket;
				else if(serverUrl.StartsWith("http://"))
					relayServer = "ws" + serverUrl.Remove(0, 4) + "/rconn_" + ticket;
				else
					throw new Exception("Server URL is wrong");

				_wsSem.Wait();
				try {
					CloseInternal();

					_ws = new ClientWebSocketWrapper(relayServer);
					if (_ws == null) {
						LogCritical("CreateRdpRelayConnectionAsync() -> Failed to create client WebSocket wrapper.");
						return false;
					}
					_ws.OnMessage += new EventHandler<WebSocketDataEventArgs>(MessageHandler);
					_ws.Options?.AddSubProtocol(SubProtocol);
					_ws.Options?.AddSubProtocol(linkName ?? "");

					if (!(await _ws.ConnectAsync())) {
						LogCritical("CreateRdpRelayConnectionAsync() -> Failed to connect to WebSocket relay server.");
						return false;
					}

					var payload = new JObject {
						["s"] = string.Format("{0}", _seq++),
						["cmd"] = "RdpBind",
						["ticketcode"] = (ticketcode ?? ""),
						["target"] = (Target ?? ""),
						["role"] = string.Format("{0}", rdpRole)
					};
					if (!(await SendMessageToServerAsync(payload.ToString()))) {
						LogCritical("CreateRdpRelayConnectionAsync() -> Failed to authenticate with WebSocket relay server.");
						return false;
					}

					return true;
				}
				finally {
					_wsSem.Release();
				}
			}
			catch(Exception e) {
				LogCritical("CreateRdpRelayConnectionAsync() -> ERROR: " + e);
			}
			return false;
		}

		/// <param name="serverUrl">A server URL</param>
		/// <returns>return true if success, otherwise false</returns>
		public async Task<bool> CreateRelayConnectionAsync(string serverUrl, string linkName, string ticket, string ticketcode, string target, int role, string subProtocol, string command) {
			try {
				Ticket = ticket;
				Target = target;
				SubProtocol = subProtocol;

				string relayServer = string.Empty;
				if(serverUrl.StartsWith("https://"))
					relayServer = "wss" + serverUrl.Remove(0, 5) + "/rconn_" + ticket;
				else if(serverUrl.StartsWith("http://"))
					relayServer = "ws" + serverUrl.Remove(0, 4) + "/rconn_" + ticket;
				else
					throw new Exception("Server URL is wrong");

				_wsSem.Wait();
				try {
					CloseInternal();

					_ws = new ClientWebSocketWrapper(relayServer);
					if (_ws == null) {
						LogWarning("CreateRelayConnectionAsync() -> Failed to create client WebSocket wrapper.");
						return false;
					}
					_ws.OnMessage += new EventHandler<WebSocketDataEventArgs>(MessageHandler);
					_ws.Options?.AddSubProtocol(SubProtocol);
					_ws.Options?.AddSubProtocol(linkName ?? "");

					if (!(await _ws.ConnectAsync())) {
						LogWarning("CreateRelayConnectionAsync() -> Failed to connect to WebSocket relay server.");
						return false;
					}

					JObject payloadObj = new JObject {
						["s"] = string.Format("{0}", _seq++),
						["cmd"] = (command ?? ""),
						["ticketcode"] = (ticketcode ?? ""),
						["target"] = (Target ?? ""),
						["role"] = string.Format("{0}", role)
					};
					if (!(await SendMessageToServerAsync(payloadObj.ToString()))) {
						LogWarning("CreateRelayConnectionAsync() -> Failed to authenticate with WebSocket relay server.");
						return false;
					}

					return true;
				}
				finally {
					_wsSem.Release();
				}
			}
			catch(Exception e) {
				LogCritical("CreateRelayConnectionAsync() -> ERROR: " + e);
			}
			return false;
		}

		public async Task<bool> SendMessageToServerAsync(String msg) {
			try {
				if(_ws != null && IsReady) {
					byte[] serial = Encoding.ASCII.GetBytes(new char[] { '0' });
					byte[] msg_utf8 = Encoding.UTF8.GetBytes(msg);

					byte[] data = serial.Concat(msg_utf8).ToArray();
					if(await _ws.SendAsync(data, WebSocketMessageType.Text, true)) {
						lock(_sntBytesLock) {
							_sentBytes += (ulong)data.Length;
						}
						return true;
					}
				}
			}
			catch(Exception e) {
				LogDebug("Exception: " + e.Message);
			}

			return false;
		}

		public async Task<bool> SendAsync(byte[] data, WebSocketMessageType type, bool endOfMessage) {
			try {
				if(_ws != null && IsReady) {
					if(type == WebSocketMessageType.Text) {
						byte[] serial = Encoding.ASCII.GetBytes(new char[] { '1' });
						data = serial.Concat(data).ToArray();
					}

					bool result = await _ws.SendAsync(data, type, endOfMessage).ConfigureAwait(false);
					if(result) {
						lock(_sntBytesLock) {
							_sentBytes += (ulong)data.Length;
						}
					}

					return result;
				}
			}
			catch(Exception e) {
				LogDebug("Exception: " + e.Message);
			}

			return false;
		}

		public void AddMessageHandler(EventHandler<WebSocketDataEventArgs> OnMessage) {
			OnReceived += OnMessage;
		}

		public void RemoveMessageHandler(EventHandler<WebSocketDataEventArgs> OnMessage) {
			OnReceived -= OnMessage;
		}

		private void MessageHandler(object s, WebSocketDataEventArgs e) {
			try {
				WebSocketData wsData = e.Data;

				if(wsData.Type == WebSocketMessageType.Text) {
					string serial = wsData.Text.Substring(0, 1);
					string text = wsData.Text.Substring(serial.Length);
					if(serial == "0") {
						LogCritical("MessageHandler() -> Get server message [" + text + "]");
						return;
					}
					else if(serial == "1") {
						e = new WebSocketDataEventArgs(new WebSocketData(new WebSocketReceiveResult(wsData.Result.Count - serial.Length, WebSocketMessageType.Text, true), text));
					}
				}
				else if(wsData.Type == WebSocketMessageType.Close) {
					LogDebug("MessageHandler() -> Close reason [" + wsData.Result.CloseStatusDescription + "]");
				}

				OnReceived?.Invoke(s, e);

				lock(_rcvBytesLock) {
					_receivedBytes += (ulong)(wsData.Result.Count);
				}
			}
			catch(Exception e1) {
				LogCritical(string.Format("MessageHandler() Error occurs. {0}", e1));
			}
		}
	}
}
