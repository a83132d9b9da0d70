using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.Signaling;

namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    class UdtTransferClient : GaltenoLog
    {
        readonly SignalingSender _channel;
        Udt.Socket _worker;

        public UdtTransferClient(SignalingSender channel)
        {
            _channel = channel;
        }

        public bool IsChannelConnected => _channel != null && _channel.IsConnected;

        public void Cancel()
        {
            _worker?.Close();
        }

        public async Task<Stream> GetDownloadFileStream(string targetLink, string filePath, long offset, CancellationToken cancelToken)
        {
            var req = new P2pDownloadRequest { ChannelId = _channel.ID, TaskId = Guid.NewGuid().ToString(), Blob = NewBlob(), ItemPath = filePath, Offset = offset };
            var resp = (P2pDownloadResponse)await RequestAsync(req, cancelToken);
            CheckResult(resp.Result, filePath);
            return await ConnectAsync(req.TaskId, req.Blob);
        }

        public async Task<ThumbnailStreamInfo> GetThumbnailStream(string targetLink, string[] filePaths, long offset, int dimension, CancellationToken cancelToken)
        {
            var req = new ThumbsP2PRequest { ChannelId = _channel.ID, TaskId = Guid.NewGuid().ToString(), Blob = NewBlob(), Paths = filePaths, Dimension = dimension, Offset = offset };
            var resp = (ThumbsP2PResponse)await RequestAsync(req, cancelToken);
            if (resp.Result != (int)ErrorCode.ALL_OK)
            {
                throw new FileNotFoundException($"Thumbnails are not available [{resp.Result}].");
            }
            return new ThumbnailStreamInfo { Stream = await ConnectAsync(req.TaskId, req.Blob), Size = resp.Size, Checksum = resp.Checksum };
        }

        public async Task SendUploadFileStream(string targetLink, Stream fileStream, string fileName, string tempFilePath, long fileSize, string checksum, CancellationToken cancelToken)
        {
            var req = new P2pUploadV2Request { ChannelId = _channel.ID, TaskId = Guid.NewGuid().ToString(), Blob = NewBlob(), TempFilePath = tempFilePath, FileName = fileName, Size = fileSize, Checksum = checksum };
            CheckResult((int)await RequestAsync(req, cancelToken), tempFilePath);
            using (var stream = await ConnectAsync(req.TaskId, req.Blob))
            {
                byte[] buffer = new byte[32 * 1024];
                int readLen;
                while ((readLen = await fileStream.ReadAsync(buffer, 0, buffer.Length, cancelToken)) > 0)
                {
                    stream.Write(buffer, 0, readLen);
                }
                byte[] ack = new byte[16];
                string result = Encoding.UTF8.GetString(ack, 0, stream.Read(ack, 0, ack.Length));
                if (result != "Success")
                {
                    throw new IOException($"Uploading [{fileName}] is not completed [{result}].");
                }
            }
        }

        static byte[] NewBlob()
        {
            byte[] blob = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(blob);
            }
            return blob;
        }

        static void CheckResult(int result, string path)
        {
            if (result == (int)FileManagerResult.NotAllowFromPath || result == (int)FileManagerResult.NotAllowToPath)
            {
                throw new AccessViolationException($"Access to [{path}] is denied.");
            }
            if (result != (int)FileManagerResult.Success)
            {
                throw new IOException($"Remote file manager failed on [{path}] with result [{result}].");
            }
        }

        async Task<object> RequestAsync<T>(T content, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            byte[] resp = await Core.Instance.FileManagerRequestAsync(RpcRequest.Pack(content, Core.Instance.Cusid, Core.Instance.DeviceID));
            if (resp == null)
            {
                throw new IOException("No response from remote file manager.");
            }
            return RpcResponse.Unpack(resp).Content;
        }

        async Task<Stream> ConnectAsync(string taskId, byte[] blob)
        {
            _worker = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
            try
            {
                _worker.Bind(_channel.Socket);
                await Task.Run(() => _worker.Connect(_channel.ServerEndPoint));
                if (!Core.Instance.Verification(_worker, taskId, blob))
                {
                    throw new InvalidOperationException($"Verification of P2P task [{taskId}] is failed.");
                }
            }
            catch
            {
                _worker.Close();
                throw;
            }
            return new UdtTransferStream(_worker, blob);
        }

        class UdtTransferStream : Stream
        {
            readonly Udt.Socket _worker;
            readonly byte[] _blob;
            readonly MemoryStream _received = new MemoryStream();
            byte[] _pending = new byte[0];
            int _pendingOffset;

            public UdtTransferStream(Udt.Socket worker, byte[] blob)
            {
                _worker = worker;
                _blob = blob;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                while (_pendingOffset >= _pending.Length)
                {
                    if (!ReadFrame())
                    {
                        return 0;
                    }
                }
                int len = Math.Min(count, _pending.Length - _pendingOffset);
                Array.Copy(_pending, _pendingOffset, buffer, offset, len);
                _pendingOffset += len;
                return len;
            }

            bool ReadFrame()
            {
                byte[] size = ReadExactly(4);
                if (size == null)
                {
                    return false;
                }
                byte[] cipher = ReadExactly(BitConverter.ToInt32(size, 0));
                if (cipher == null)
                {
                    return false;
                }
                _pending = P2pTransSecurityHelper.Decrypt(_blob, cipher, cipher.Length);
                _pendingOffset = 0;
                return true;
            }

            byte[] ReadExactly(int count)
            {
                byte[] buffer = new byte[64 * 1024];
                while (_received.Length < count)
                {
                    int len;
                    try
                    {
                        len = _worker.Receive(buffer, 0, buffer.Length);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                    if (len <= 0)
                    {
                        return null;
                    }
                    _received.Write(buffer, 0, len);
                }
                byte[] all = _received.ToArray();
                byte[] result = new byte[count];
                Array.Copy(all, result, count);
                _received.SetLength(0);
                _received.Write(all, count, all.Length - count);
                return result;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                byte[] plain = new byte[count];
                Array.Copy(buffer, offset, plain, 0, count);
                byte[] cipher = P2pTransSecurityHelper.Encrypt(_blob, plain, count);
                byte[] frame = new byte[4 + cipher.Length];
                BitConverter.GetBytes(cipher.Length).CopyTo(frame, 0);
                cipher.CopyTo(frame, 4);
                _worker.Send(frame, 0, frame.Length);
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _worker.Close();
                }
                base.Dispose(disposing);
            }
        }
    }
}
