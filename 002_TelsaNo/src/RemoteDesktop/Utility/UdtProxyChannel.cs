using BRIVERIA.Galteno.Common;
using BRIVERIA.Galteno.P2pTransfer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using Udt;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    class UdtProxyChannel : GaltenoLog, IProxyChannel, IDisposable
    {
        public string PeerLinkName { get; set; } = "";

        public event MessageReceivedHandler OnReceivedMessage;

        private bool _isStopped;

        private QueueStream _qStream;
        private Socket _worker;
        private int _bufferSize;

        private byte[] _blob;
        private int _parsedState;
        private int _parsedSize = 5; // 1bytes type + 4byte size
        private bool _isParsed;

        public UdtProxyChannel(
            Socket worker,
            byte[] blob,
            int bufferSize = 8192)
        {
            _isStopped = false;

            _worker = worker ?? throw new ArgumentNullException("worker");
            _blob = blob;
            _bufferSize = bufferSize;

            _qStream = new QueueStream()
                ?? throw new Exception("Failed to create instance of QueueStream");

            Task.Run(() => DataReceivedTask());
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
                _qStream.Dispose();
                _worker?.Dispose();
            }
            catch (Exception e)
            {
                LogCritical($"Dispose() -> Error occurs. {e}");
            }

            LogInfo("Dispose() -> UDT proxy channel is disposed.");
        }

        public async Task<int> ReceiveAsync(byte[] data)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("UDT proxy channel has already disposed.");
            }

            return await _qStream.ReadAsync(data, 0, data.Length);
        }

        public async Task<int> ReceiveAsync(byte[] data, int offset, int count)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("UDT proxy channel has already disposed.");
            }

            return await _qStream.ReadAsync(data, offset, count);
        }

        public async Task SendAsync(byte[] data)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("UDT proxy channel has already disposed.");
            }

            try
            {
                var cipherData = P2pTransSecurityHelper.Encrypt(_blob, data, data.Length);
                var encoded = PrepareData(UdtProxyDataType.Binary, cipherData);

                await Task.Run(() => _worker.Send(encoded));
            }
            catch (Exception e)
            {
                LogError($"SendAsync() -> error occurs. {e}");
                throw;
            }
        }

        public async Task SendAsync(byte[] data, int offset, int count)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("UDT proxy channel has already disposed.");
            }

            try
            {
                var cipherData = P2pTransSecurityHelper.Encrypt(_blob, data.Skip(offset).Take(count).ToArray(), count);
                var encoded = PrepareData(UdtProxyDataType.Binary, cipherData);

                await Task.Run(() => _worker.Send(encoded));
            }
            catch (Exception e)
            {
                LogError($"SendAsync() -> error occurs. {e}");
                throw;
            }
        }

        public async Task SendMessageAsync(string message)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("UDT proxy channel has already disposed.");
            }

            try
            {
                var plainData = Encoding.UTF8.GetBytes(message);
                var cipherData = P2pTransSecurityHelper.Encrypt(_blob, plainData, plainData.Length);
                var encoded = PrepareData(UdtProxyDataType.Message, cipherData);

                await Task.Run(() => _worker.Send(encoded));
            }
            catch (Exception e)
            {
                LogError($"SendAsync() -> error occurs. {e}");
                throw;
            }
        }

        private void DataReceivedTask()
        {
            try
            {
                var recvBuffer = new byte[_bufferSize];

                using (var buffStream = new MemoryStream())
                {
                    while (!_isStopped)
                    {
                        var recvLength = _worker.Receive(recvBuffer, 0, recvBuffer.Length);

                        // Merge received data and decode
                        buffStream.Write(recvBuffer, 0, recvLength);
                        var decoded = ParseData(buffStream);

                        if (decoded != null)
                        {
                            _qStream.Write(decoded, 0, decoded.Length);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogError($"DataReceivedTask() -> Stop channel since exception. Exception", e);
                Dispose();
            }
        }

        private byte[] PrepareData(UdtProxyDataType type, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            byte[] buffer = null;

            try
            {
                buffer = new byte[5 + data.Length];

                buffer[0] = (byte)type;
                BitConverter.GetBytes(data.Length).CopyTo(buffer, 1);
                data.CopyTo(buffer, 5);
            }
            catch (Exception e)
            {
                LogCritical("PrepareData() -> Error occurs. Exception", e);
            }

            return buffer;
        }

        private byte[] ParseData(MemoryStream stream)
        {
            byte[] decodedData = null;
            var position = stream.Position;

            stream.Position = 0;

            while (stream.Length - stream.Position >= _parsedSize)
            {
                _isParsed = true;

                // State: 0, parse 5 bytes for info.
                // State: 1, parse rest of data for binary.
                // State: 2, parse rest of data for message.
                if (_parsedState == 0)
                {
                    var type = (UdtProxyDataType)stream.ReadByte();

                    if (type == UdtProxyDataType.Binary)
                    {
                        _parsedState = 1;
                    }
                    else if (type == UdtProxyDataType.Message)
                    {
                        _parsedState = 2;
                    }

                    var sizeByte = new byte[4];

                    stream.Read(sizeByte, 0, sizeByte.Length);
                    _parsedSize = BitConverter.ToInt32(sizeByte, 0);
                }
                else if (_parsedState == 1)
                {
                    var cipherData = new byte[_parsedSize];

                    stream.Read(cipherData, 0, cipherData.Length);

                    var plainData = P2pTransSecurityHelper.Decrypt(_blob, cipherData, cipherData.Length);

                    if (decodedData == null)
                    {
                        decodedData = plainData;
                    }
                    else
                    {
                        decodedData = decodedData.Concat(plainData).ToArray();
                    }

                    _parsedState = 0;
                    _parsedSize = 5;
                }
                else if (_parsedState == 2)
                {
                    var cipherData = new byte[_parsedSize];

                    stream.Read(cipherData, 0, cipherData.Length);

                    var plainData = P2pTransSecurityHelper.Decrypt(_blob, cipherData, cipherData.Length);
                    Task.Run(() => OnReceivedMessage?.Invoke(Encoding.UTF8.GetString(plainData)));

                    _parsedState = 0;
                    _parsedSize = 5;
                }
            }

            if (_isParsed)
            {
                var buff = stream.ToArray().Skip((int)stream.Position).ToArray();
                
                stream.Flush();
                stream.SetLength(0);
                stream.Write(buff, 0, buff.Length);

                _isParsed = false;
            }
            else
            {
                stream.Position = position;
            }

            // decodedData is the binary data decoded in this round.
            // Incomplete data stays in the stream until the next call of ParseData().
            return decodedData;
        }
    }
}
