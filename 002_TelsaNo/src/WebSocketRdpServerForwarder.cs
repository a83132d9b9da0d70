using System;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace BRIVERIA.Galteno {
	class WebSocketRdpServerForwarder : GaltenoLog {
		public static WebSocketRdpServerForwarder Instance => LazyInstance.Value;

		private static readonly Lazy<WebSocketRdpServerForwarder> LazyInstance = new Lazy<WebSocketRdpServerForwarder>(() => { return new WebSocketRdpServerForwarder(); });

		private WebSocketRdpServerForwarder() {
			_rdp_proxy_client = null;
			_rdp_proxy_client_task = null;
			_rdp_proxy_client_task_cts = null;
		}

		TcpClient _rdp_proxy_client;
		Task _rdp_proxy_client_task;
		CancellationTokenSource _rdp_proxy_client_task_cts;
		object _rdp_proxy_client_lock = new object();

		Guid _session_id = Guid.NewGuid();

		private void OnWebSocketMessageForward(object s, WebSocketDataEventArgs e) {
			try {
				WebSocketData wsData = e.Data;

				if(wsData.Type == WebSocketMessageType.Text) {
					if(wsData.Text == "Reconnect")
						ConnectAsync();
				}

				if(wsData.Type == WebSocketMessageType.Binary)
					_rdp_proxy_client.GetStream().Write(wsData.Binary, 0, wsData.Binary.Length);
			}
			catch(Exception ex) {
				LogDebug(string.Format("session_id={0}, ex={1}", _session_id, ex.Message));
			}
		}

		public async void ConnectAsync() {
			try {
				lock(_rdp_proxy_client_lock) {
					_rdp_proxy_client_task_cts?.Cancel();

					Stop();

					_rdp_proxy_client = new TcpClient();
					_rdp_proxy_client_task_cts = new CancellationTokenSource();
					_rdp_proxy_client_task = null;
				}

				Core.Instance.WsRelayConnector.RemoveMessageHandler(OnWebSocketMessageForward);
				Core.Instance.WsRelayConnector.AddMessageHandler(OnWebSocketMessageForward);

				CancellationToken token = _rdp_proxy_client_task_cts.Token;
				await _rdp_proxy_client.ConnectAsync(IPAddress.Loopback, 3389);

				_rdp_proxy_client_task = Task.Run(async delegate () {
					try {
						byte[] buffer = new byte[8192];
						while(_rdp_proxy_client != null && _rdp_proxy_client.Connected) {
							int bytesRead = await _rdp_proxy_client.GetStream().ReadAsync(buffer, 0, buffer.Length, _rdp_proxy_client_task_cts.Token);
							if(bytesRead == 0)
								throw new System.IO.EndOfStreamException();
							await Core.Instance.WsRelayConnector.SendAsync(buffer.Take(bytesRead).ToArray(), WebSocketMessageType.Binary, true);
						}
					}
					catch(Exception e) {
						LogDebug(string.Format("rdp_proxy_client_task: session_id={0}, ex={1}", _session_id, e.Message));
						if(!token.IsCancellationRequested)
							await Core.Instance.WsRelayConnector.SendAsync(Encoding.UTF8.GetBytes("Reconnect"), WebSocketMessageType.Text, true);
					}
				}, _rdp_proxy_client_task_cts.Token);
			}
			catch (Exception ex) {
				LogCritical(string.Format("rdp_proxy_client: session_id={0}, ex={1}", _session_id, ex.Message));
			}
		}

		public void Stop() {
			try {
				if (_rdp_proxy_client != null) {
					_rdp_proxy_client.Close();
					_rdp_proxy_client.Dispose();
					_rdp_proxy_client = null;
				}
			}
			catch (Exception ex) {
				LogCritical(string.Format("session_id={0}, ex={1}", _session_id, ex.Message));
			}
		}
	}
}
