using System;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace BRIVERIA.Galteno {
	class WebSocketRdpProxy : GaltenoLog {
		public static WebSocketRdpProxy Instance => LazyInstance.Value;

		private static readonly Lazy<WebSocketRdpProxy> LazyInstance = new Lazy<WebSocketRdpProxy>(() => { return new WebSocketRdpProxy(); });

		private WebSocketRdpProxy() {
			_rdp_proxy = null;
			_rdp_client = null;

			_rdp_proxy_local_listen_task = null;
			_rdp_proxy_local_listen_task_cts = null;
		}

		TcpListener _rdp_proxy;
		TcpClient _rdp_client;
		Task _rdp_proxy_local_listen_task;
		CancellationTokenSource _rdp_proxy_local_listen_task_cts;
		object _rdp_proxy_lock = new object();

		Guid _session_id = Guid.NewGuid();

		private void OnWebSocketMessage(object s, WebSocketDataEventArgs e) {
			try {
				WebSocketData wsData = e.Data;

				if(wsData.Type == WebSocketMessageType.Text) {
					if(wsData.Text == "Reconnect")
						Start();
				}
				else if(wsData.Type == WebSocketMessageType.Binary) {
					_rdp_client.GetStream().Write(wsData.Binary, 0, wsData.Binary.Length);
				}
			}
			catch(Exception ex) {
				LogCritical(string.Format("_session_id={0}, ex={1}", _session_id, ex.Message));
			}
		}

		public void Start() {
			try {
				lock(_rdp_proxy_lock) {
					_rdp_proxy_local_listen_task_cts?.Cancel();

					Stop();

					_rdp_proxy = new TcpListener(IPAddress.Loopback, 3390); _rdp_proxy.Start();
					_rdp_proxy_local_listen_task_cts = new CancellationTokenSource();
					_rdp_proxy_local_listen_task = null;
				}

				Core.Instance.WsRelayConnector.RemoveMessageHandler(OnWebSocketMessage);
				Core.Instance.WsRelayConnector.AddMessageHandler(OnWebSocketMessage);

				CancellationToken token = _rdp_proxy_local_listen_task_cts.Token;
				_rdp_proxy_local_listen_task = Task.Run(async delegate () {
					try {
						byte[] buffer = new byte[8192];
						_rdp_client = _rdp_proxy.AcceptTcpClient();
						while(_rdp_client != null && _rdp_client.Connected) {
							int bytesRead = await _rdp_client.GetStream().ReadAsync(buffer, 0, buffer.Length, _rdp_proxy_local_listen_task_cts.Token);
							if(bytesRead == 0)
								throw new System.IO.EndOfStreamException();
							await Core.Instance.WsRelayConnector.SendAsync(buffer.Take(bytesRead).ToArray(), WebSocketMessageType.Binary, true);
						}
					}
					catch(Exception e) {
						LogDebug(string.Format("rdp_proxy_local_listen_task: _session_id={0}, ex={1}", _session_id, e.Message));
						if(!token.IsCancellationRequested)
							await Core.Instance.WsRelayConnector.SendAsync(Encoding.UTF8.GetBytes("Reconnect"), WebSocketMessageType.Text, true);
					}
				}, _rdp_proxy_local_listen_task_cts.Token);
			}
			catch (Exception ex) {
				LogCritical(string.Format("rdp_proxy: _session_id={0}, ex={1}", _session_id, ex.Message));
			}
		}

		public void Stop() {
			try {
				if (_rdp_client != null) {
					_rdp_client.Close();
					_rdp_client.Dispose();
					_rdp_client = null;
				}
				if (_rdp_proxy != null) {
					_rdp_proxy.Stop();
					_rdp_proxy = null;
				}
			}
			catch (Exception ex) {
				LogCritical(string.Format("_session_id={0}, ex={1}", _session_id, ex.Message));
			}
		}
	}
}
