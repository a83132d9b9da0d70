using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using BRIVERIA.Galteno.Common;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    class RelayProxyChannel : GaltenoLog, IProxyChannel, IDisposable
    {
        public event MessageReceivedHandler OnReceivedMessage;

        private bool _isStopped;
        private QueueStream _qStream;
        private WebSocketRelayConnector _connector;

        public RelayProxyChannel(WebSocketRelayConnector connector)
        {
            _connector = connector ?? throw new ArgumentNullException("connector");
            _qStream = new QueueStream();
            _connector.AddMessageHandler(DataReceived);
        }

        public void Dispose()
        {
            if (_isStopped)
            {
                return;
            }

            _isStopped = true;

            try
            {
                _connector.RemoveMessageHandler(DataReceived);
                _qStream.Dispose();
            }
            catch (Exception e)
            {
                LogCritical($"Dispose() -> Error occurs. {e}");
            }

            LogInfo("Dispose() -> Relay proxy channel is disposed.");
        }

        public Task<int> ReceiveAsync(byte[] data)
        {
            return ReceiveAsync(data, 0, data.Length);
        }

        public async Task<int> ReceiveAsync(byte[] data, int offset, int count)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("Relay proxy channel has already disposed.");
            }

            return await Task.Run(() => _qStream.Read(data, offset, count));
        }

        public Task SendAsync(byte[] data)
        {
            return SendAsync(data, 0, data.Length);
        }

        public async Task SendAsync(byte[] data, int offset, int count)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("Relay proxy channel has already disposed.");
            }

            if (!await _connector.SendAsync(data.Skip(offset).Take(count).ToArray(), WebSocketMessageType.Binary, true))
            {
                throw new WebSocketException("Failed to send data to relay server.");
            }
        }

        public async Task SendMessageAsync(string message)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("Relay proxy channel has already disposed.");
            }

            if (!await _connector.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true))
            {
                throw new WebSocketException("Failed to send message to relay server.");
            }
        }

        private void DataReceived(object sender, WebSocketDataEventArgs e)
        {
            try
            {
                WebSocketData wsData = e.Data;
                if (wsData.Type == WebSocketMessageType.Binary)
                {
                    _qStream.Write(wsData.Binary, 0, wsData.Binary.Length);
                }
                else if (wsData.Type == WebSocketMessageType.Text)
                {
                    Task.Run(() => OnReceivedMessage?.Invoke(wsData.Text));
                }
                else
                {
                    Dispose();
                }
            }
            catch (Exception ex)
            {
                LogError($"DataReceived() -> Stop channel since exception. Exception", ex);
                Dispose();
            }
        }
    }
}
