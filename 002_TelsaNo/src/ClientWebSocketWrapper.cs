using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;

namespace BRIVERIA.Galteno {
	class ClientWebSocketWrapper : GaltenoLog, IDisposable {
		private bool _disposeCalled;
		private object _disposingLock;
		private readonly string _id;
		private Uri _serverUrl;
		private ClientWebSocket _client;
		private CancellationTokenSource _cancelTokenSrc;
		private SemaphoreSlim _sendSem;

		public event EventHandler<WebSocketDataEventArgs> OnMessage;
		public event EventHandler OnOpened;
		public event EventHandler OnClosed;

		public WebSocketState State { get { return _client.State; } }
		public ClientWebSocketOptions Options { get { return _client.Options; } }
		public string SubProtocol { get { return _client.SubProtocol; } }

		public ClientWebSocketWrapper(string serverUrl) {
			_id = Guid.NewGuid().ToString();

			_serverUrl = (new Uri(serverUrl)) ?? throw new ArgumentException(nameof(_serverUrl));
			_client = (new ClientWebSocket()) ?? throw new ArgumentException(nameof(_client));
			_cancelTokenSrc = (new CancellationTokenSource()) ?? throw new ArgumentException(nameof(_cancelTokenSrc));
			_sendSem = (new SemaphoreSlim(1)) ?? throw new ArgumentException(nameof(_sendSem));

			_disposingLock = new object();
		}

		public async Task<bool> ConnectAsync() {
			if(_disposeCalled) {
				return false;
			}

			try {
				int retry = 3;
				do {
					await _client.ConnectAsync(_serverUrl, _cancelTokenSrc.Token);
					if(_client.State == WebSocketState.Open) {
						break;
					}
					if(--retry <= 0) throw new Exception("Maximum retry count reached");
					Thread.Sleep(500);
				}
				while(true);

				OnOpened?.Invoke(this, new EventArgs());
				Task.Run(MessageReceivingLoop);

				return true;
			}
			catch (Exception e) {
				if (e is TaskCanceledException || e is OperationCanceledException) {
					LogDebug("ConnectAsync() -> Task is cancelled.");
				}
				else if (e is WebSocketException) {
					LogDebug("ConnectAsync() -> [" + _id + "] Error occurs while WebSocket connecting.", e);
				}
				else {
					LogCritical(string.Format("ConnectAsync() -> [{0}] {1}", _id, e));
				}
			}

			return false;
		}

		public async Task<bool> SendAsync(byte[] buffer, WebSocketMessageType type, bool endOfMessage) {
			if(_disposeCalled) {
				return false;
			}

			bool acquiredSendSem = false;
			try {
				await _sendSem.WaitAsync(_cancelTokenSrc.Token);
				acquiredSendSem = true;

				await _client.SendAsync(new ArraySegment<byte>(buffer), type, endOfMessage, _cancelTokenSrc.Token);

				return true;
			}
			catch(Exception e) {
				if(e is TaskCanceledException || e is OperationCanceledException) {
					LogDebug("SendAsync() -> [" + _id + "] Task is cancelled.");
				}
				else if(e is WebSocketException) {
					LogDebug("SendAsync() -> [" + _id + "] Error occurs while WebSocket sending messages.", e);
				}
				else {
					LogError(string.Format("SendAsync() -> [{0}] {1}", _id, e));
				}
			}
			finally {
				if(acquiredSendSem)
					_sendSem?.Release();
			}

			return false;
		}

		public async Task CloseAsync() {
			if(_disposeCalled)
				return;

			try {
				await ClientCloseAsync(WebSocketCloseStatus.NormalClosure, "", false);
			}
			catch(Exception e) {
				LogCritical(string.Format("CloseAsync() -> [{0}] {1}", _id, e));
			}

			try {
				OnClosed?.Invoke(this, new EventArgs());
			}
			catch(Exception e) {
				LogCritical(string.Format("CloseAsync() -> [{0}] Error occurs while invoke close callback. {1}", _id, e));
			}

			Dispose();
		}

		public void Abort() {
			if(_disposeCalled) {
				return;
			}

			try {
				_cancelTokenSrc.Cancel();
				_client.Abort();
			}
			catch(Exception e) {
				LogCritical(string.Format("Abort() -> [{0}] {1}", _id, e));
			}

			Dispose();
		}

		public void Dispose() {
			lock (_disposingLock) {
				if(_disposeCalled)
					return;
				else
					_disposeCalled = true;

				try {
					if(!_cancelTokenSrc.IsCancellationRequested)
						_cancelTokenSrc.Cancel();
					_cancelTokenSrc.Dispose();
				}
				catch (Exception e) {
					LogCritical(string.Format("Dispose() -> [{0}] {1}", _id, e));
				}

				try {
					_sendSem.Release();
					_sendSem.Dispose();
				}
				catch(Exception e) {
					LogCritical(string.Format("Dispose() -> [{0}] {1}", _id, e));
				}

				try {
					_client.Dispose();

					foreach(EventHandler<WebSocketDataEventArgs> f in OnMessage.GetInvocationList()) {
						OnMessage -= f;
					}
				}
				catch(Exception e) {
					LogCritical(string.Format("Dispose() -> [{0}] {1}", _id, e));
				}
			}
		}

		private async Task MessageReceivingLoop() {
			bool rcvCloseMessage = false;
			WebSocketCloseStatus closeStatus = WebSocketCloseStatus.NormalClosure;
			string closeDescription = "";
			WebSocketReceiveResult rcvResult = null;

			do {
				try {
					ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[8192]);

					using(MemoryStream ms = new MemoryStream()) {
						do {
							rcvResult = await _client.ReceiveAsync(buffer, _cancelTokenSrc.Token);

							ms.Write(buffer.Array, buffer.Offset, rcvResult.Count);
						} while(!rcvResult.EndOfMessage);

						ms.Seek(0, SeekOrigin.Begin);

						if(rcvResult.MessageType == WebSocketMessageType.Text) {
							string text = "";
							using(StreamReader stReader = new StreamReader(ms, Encoding.UTF8)) {
								text = stReader.ReadToEnd();
							}

							OnMessage?.Invoke(this, new WebSocketDataEventArgs(new WebSocketData(rcvResult, text)));
						}
						else if(rcvResult.MessageType == WebSocketMessageType.Binary) {
							byte[] binary = ms.ToArray();

							OnMessage?.Invoke(this, new WebSocketDataEventArgs(new WebSocketData(rcvResult, binary)));
						}
						else {
							LogDebug("MessageReceivingLoop() -> [" + _id + "] Receive close message.");
							closeStatus = rcvResult.CloseStatus ?? WebSocketCloseStatus.NormalClosure;
							closeDescription = rcvResult.CloseStatusDescription;
							rcvCloseMessage = true;

							OnMessage?.Invoke(this, new WebSocketDataEventArgs(new WebSocketData(rcvResult)));

							break;
						}
					}
				}
				catch(Exception e) {
					if (e is TaskCanceledException || (e is OperationCanceledException && _cancelTokenSrc != null && _cancelTokenSrc.IsCancellationRequested)) {
						LogDebug("MessageReceivingLoop() -> [" + _id + "] Task is cancelled.");
					}
					else if (e is WebSocketException) {
						LogDebug("MessageReceivingLoop() -> [" + _id + "] Error occurs while WebSocket receiving messages.", e);
					}
					else {
						LogError(string.Format("MessageReceivingLoop() -> [{0}] Unknow error {1}", _id, e));
					}

					break;
				}
			} while (rcvResult != null && rcvResult.MessageType != WebSocketMessageType.Close);

			await ClientCloseAsync(closeStatus, closeDescription, rcvCloseMessage);
		}

		private async Task ClientCloseAsync(WebSocketCloseStatus closeStatus, string closeDescription, bool rcvCloseMessage) {
			if(_disposeCalled)
				return;

			bool acquiredSendSem = false;
			try {
				_cancelTokenSrc.Cancel();

				await _sendSem.WaitAsync();
				acquiredSendSem = true;

				if(rcvCloseMessage) {
					if(_client.State == WebSocketState.Open || _client.State == WebSocketState.CloseReceived)
						_client.CloseOutputAsync(closeStatus, closeDescription, CancellationToken.None).GetAwaiter().GetResult();
				}
				else {
					if(_client.State == WebSocketState.Open)
						_client.CloseAsync(closeStatus, closeDescription, CancellationToken.None).GetAwaiter().GetResult();
				}
			}
			catch(Exception e) {
				if(e is WebSocketException) {
					LogDebug("ClientCloseAsync() -> [" + _id + "] Error occurs while WebSocket sending close message.", e);
				}
				else {
					LogCritical(string.Format("ClientCloseAsync() -> [{0}] {1}", _id, e));
				}
			}
			finally {
				if(acquiredSendSem)
					_sendSem?.Release();
			}
		}
	}
}
