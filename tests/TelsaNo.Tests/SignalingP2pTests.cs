using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.FileManager.InProcService;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.RuleManagement.Utility;
using BRIVERIA.Galteno.Signaling;
using BRIVERIA.Galteno.Signaling.DataCollection;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;
using ZACommandWrapper.Connectivity;

namespace TelsaNo.Tests
{
    // coturn on 127.0.0.1 at the port SignalingProcHandler asks for; Core's STUN server set to it as Register does.
    public sealed class StunServerFixture : IDisposable
    {
        readonly Process _turn;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public StunServerFixture()
        {
            Directory.CreateDirectory(Dir);
            _turn = Process.Start(new ProcessStartInfo("turnserver", $"-n --listening-ip=127.0.0.1 --listening-port=3478 --no-tls --no-dtls --no-cli --stun-only --pidfile={Dir}/turn.pid --log-file={Dir}/turn.log")
            { UseShellExecute = false });
            typeof(Core).GetProperty("current_stunserver").SetValue(Core.Instance, "127.0.0.1");
            Core.Instance.SetNotificationInterface((id, content) => Task.CompletedTask);
            RuleManager.Instance.AddOrUpdateFMRuleByCusid(Dir, (int)(FileManagerRights.Read | FileManagerRights.Get | FileManagerRights.Add), true, "p2p");
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            Core.Instance._signalingSender?.Close();
            SignalingReceiverManager.Instance.CloseAll();
            _turn.Kill();
            _turn.WaitForExit(5000);
            Directory.Delete(Dir, true);
        }
    }

    [Collection("Core")]
    public class SignalingP2pTests : IClassFixture<StunServerFixture>
    {
        readonly StunServerFixture _stun;
        public SignalingP2pTests(StunServerFixture stun) { _stun = stun; }

        static async Task<byte[]> Handle(string key, byte[] body)
        {
            var handler = (IOnPremiseInProcHandler)Activator.CreateInstance(Assembly.Load("TelsaNo").GetType(
                key == "Signaling" ? "BRIVERIA.Galteno.Signaling.SignalingProcHandler" : "BRIVERIA.Galteno.FileManager.InProcService.FileManagerHandler", true));
            var response = new FileManagerHandlerTests.Response();
            await handler.ProcessRequest(new FileManagerHandlerTests.Request { Url = key, Stream = new MemoryStream(body) }, response, CancellationToken.None, new OnPremiseTargetRequestContext());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var ms = new MemoryStream();
            response.Stream.CopyTo(ms);
            return ms.ToArray();
        }

        static Task<byte[]> Signal(SignalingRequest request) => Handle("Signaling", ZAJsonSerializer.ToJSONbin(request));

        static async Task<Tuple<SignalingSender, SignalingResponse>> Connect(string id)
        {
            var sender = new SignalingSender();
            Assert.True(await sender.Create("127.0.0.1", "3478", id, new ReasonCollection()));
            var response = ZAJsonSerializer.DeserializeJSonbin<SignalingResponse>(await Signal(new SignalingRequest
            {
                RequestCmd = SignalingReqCmd.SETUP, RequestID = id, RecordID = "r1",
                PublicIP = sender.PublicEndPoint.Address.ToString(), PublicPort = sender.PublicEndPoint.Port.ToString(), LocalIP = "", LocalPort = ""
            }));
            Assert.True(response.Result, response.ExceptionReason);
            Assert.True(await Task.Run(() => sender.Start(response, new ReasonCollection())));
            for (int i = 0; i < 50 && !SignalingReceiverManager.Instance.IsConnected(id); i++) await Task.Delay(100);
            return Tuple.Create(sender, response);
        }

        static SignalingSender _channel;
        static readonly SemaphoreSlim _channelLock = new SemaphoreSlim(1);

        // The channel Core's StartSignaling keeps as its P2P sender.
        static async Task<SignalingSender> Channel()
        {
            await _channelLock.WaitAsync();
            try
            {
                if (_channel == null)
                {
                    _channel = (await Connect("p2p-client")).Item1;
                    typeof(Core).GetProperty("_signalingSender").SetValue(Core.Instance, _channel);
                }
                return _channel;
            }
            finally { _channelLock.Release(); }
        }

        static async Task<Udt.Socket> OpenTask(SignalingSender channel, string taskId, byte[] blob)
        {
            var worker = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
            worker.Bind(channel.Socket);
            await Task.Run(() => worker.Connect(channel.ServerEndPoint));
            Assert.True(Core.Instance.Verification(worker, taskId, blob));
            return worker;
        }

        static void Write(Udt.Socket worker, byte[] blob, byte[] data)
        {
            var cipher = P2pTransSecurityHelper.Encrypt(blob, data, data.Length);
            worker.Send(BitConverter.GetBytes(cipher.Length).Concat(cipher).ToArray());
        }

        static byte[] Read(Udt.Socket worker, byte[] blob, long size)
        {
            var plain = new MemoryStream();
            var received = new List<byte>();
            var buffer = new byte[64 * 1024];
            while (plain.Length < size)
            {
                while (received.Count < 4 || received.Count < 4 + BitConverter.ToInt32(received.ToArray(), 0))
                    received.AddRange(buffer.Take(worker.Receive(buffer, 0, buffer.Length)));
                int len = BitConverter.ToInt32(received.ToArray(), 0);
                var data = P2pTransSecurityHelper.Decrypt(blob, received.Skip(4).Take(len).ToArray(), len);
                plain.Write(data, 0, data.Length);
                received.RemoveRange(0, 4 + len);
            }
            return plain.ToArray();
        }

        static async Task<object> FileManager<T>(T content) =>
            RpcResponse.Unpack(await Handle("FileManager", RpcRequest.Pack(content, "p2p", "dev1"))).Content;

        async Task<string> Checksum(byte[] data)
        {
            string path = Path.Combine(_stun.Dir, Guid.NewGuid().ToString());
            File.WriteAllBytes(path, data);
            using (var stream = File.OpenRead(path))
                return await FileMgmtHelper.CalculateChecksum(stream, 0, CancellationToken.None);
        }

        static byte[] NewBlob() => Guid.NewGuid().ToByteArray();

        static byte[] RandomBytes(int size)
        {
            var data = new byte[size];
            new Random(size).NextBytes(data);
            return data;
        }

        [Fact]
        public async Task SetupConnectsThePeerAndOtherCommandsRefreshTokenAndSecret()
        {
            var connected = await Connect("refresh-client");
            Assert.True(connected.Item1.IsConnected);
            Assert.True(SignalingReceiverManager.Instance.IsConnected("refresh-client"));
            Assert.Equal("127.0.0.1", connected.Item2.PublicIP);
            Assert.Equal(connected.Item1.ServerEndPoint.Port.ToString(), connected.Item2.PublicPort);

            var refreshed = ZAJsonSerializer.DeserializeJSonbin<SignalingResponse>(await Signal(new SignalingRequest { RequestCmd = (SignalingReqCmd)1, RequestID = "refresh-client" }));
            Assert.True(refreshed.Result);
            Assert.Equal(32, refreshed.Token.Length);
            Assert.NotEqual(connected.Item2.Token, refreshed.Token);
            Assert.NotEqual(connected.Item2.SecretKey, refreshed.SecretKey);
            SignalingReceiverManager.Instance.Close("refresh-client");
        }

        [Fact]
        public async Task SetupWithAnUnparsableClientAddressAnswersTheReceiversFailure()
        {
            var response = ZAJsonSerializer.DeserializeJSonbin<SignalingResponse>(await Signal(new SignalingRequest
            {
                RequestCmd = SignalingReqCmd.SETUP, RequestID = "bad-ip-client", RecordID = "r1", PublicIP = "not-an-ip", PublicPort = "1", LocalIP = "", LocalPort = ""
            }));
            Assert.False(response.Result);
            Assert.Contains("FormatException", response.ExceptionReason);
        }

        [Fact]
        public async Task SenderCreatedAgainAfterCloseAdvertisesItsNewSocket()
        {
            var sender = new SignalingSender();
            Assert.True(await sender.Create("127.0.0.1", "3478", "again-client", new ReasonCollection()));
            var first = sender.PublicEndPoint;
            sender.Close();
            Assert.True(await sender.Create("127.0.0.1", "3478", "again-client", new ReasonCollection()));
            Assert.NotEqual(first, sender.PublicEndPoint);
            sender.Close();
        }

        [Fact]
        public async Task ReceiverCreatedAgainAfterCloseConnectsTheNextSender()
        {
            var receiver = new SignalingReceiver();
            for (int i = 0; i < 2; i++)
            {
                var sender = new SignalingSender();
                Assert.True(await sender.Create("127.0.0.1", "3478", "again-client", new ReasonCollection()));
                Assert.True(await receiver.Create("127.0.0.1", "3478", new SignalingRequest
                {
                    RequestID = "again-client", PublicIP = "127.0.0.1", PublicPort = sender.PublicEndPoint.Port.ToString(), LocalIP = "", LocalPort = ""
                }, "again-server", new ReasonCollection()));
                Assert.True(receiver.Start());
                var response = new SignalingResponse
                {
                    PublicIP = "127.0.0.1", PublicPort = receiver.PublicEndPoint.Port.ToString(), LocalIP = "", LocalPort = "", LinkName = receiver.ID,
                    Token = BRIVERIA.Galteno.Signaling.Security.SignalingSecurity.ConvertToUNSecureString(receiver.Token),
                    SecretKey = BRIVERIA.Galteno.Signaling.Security.SignalingSecurity.ConvertToUNSecureString(receiver.SecretKey)
                };
                Assert.True(await Task.Run(() => sender.Start(response, new ReasonCollection())));
                for (int j = 0; j < 50 && !receiver.IsConnected; j++) await Task.Delay(100);
                Assert.True(receiver.IsConnected);
                sender.Close();
                receiver.Close();
            }
        }

        [Fact]
        public async Task P2pDownloadSendsTheFileBytes()
        {
            var channel = await Channel();
            var data = RandomBytes(300 * 1024);
            string path = Path.Combine(_stun.Dir, "down.bin");
            File.WriteAllBytes(path, data);
            var request = new P2pDownloadRequest { ChannelId = channel.ID, TaskId = Guid.NewGuid().ToString(), Blob = NewBlob(), ItemPath = path };
            var response = (P2pDownloadResponse)await FileManager(request);
            Assert.Equal((int)FileManagerResult.Success, response.Result);
            Assert.Equal(data.Length, response.Size);
            using (var worker = await OpenTask(channel, request.TaskId, request.Blob))
                Assert.Equal(data, Read(worker, request.Blob, data.Length));
        }

        [Fact]
        public async Task P2pUploadWritesTheBytesSent()
        {
            var channel = await Channel();
            var data = RandomBytes(200 * 1024);
            string path = Path.Combine(_stun.Dir, "up1.bin");
            var request = new P2pUploadRequest { ChannelId = channel.ID, TaskId = Guid.NewGuid().ToString(), Blob = NewBlob(), TargetPath = path, Size = data.Length };
            Assert.Equal((int)FileManagerResult.Success, (int)await FileManager(request));
            using (var worker = await OpenTask(channel, request.TaskId, request.Blob))
            {
                Write(worker, request.Blob, data);
                for (int i = 0; i < 50 && P2pTransferTaskManager.Instance.GetTask(request.TaskId) != null; i++) await Task.Delay(100);
            }
            Assert.Equal(data, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task P2pUploadResumesAnExistingPartialFile()
        {
            var channel = await Channel();
            var data = RandomBytes(120 * 1024);
            string path = Path.Combine(_stun.Dir, "resume1.bin");
            File.WriteAllBytes(path, data.Take(50 * 1024).ToArray());
            var request = new P2pUploadRequest { ChannelId = channel.ID, TaskId = Guid.NewGuid().ToString(), Blob = NewBlob(), TargetPath = path, Size = data.Length };
            Assert.Equal((int)FileManagerResult.Success, (int)await FileManager(request));
            using (var worker = await OpenTask(channel, request.TaskId, request.Blob))
            {
                Write(worker, request.Blob, data.Skip(50 * 1024).ToArray());
                for (int i = 0; i < 50 && P2pTransferTaskManager.Instance.GetTask(request.TaskId) != null; i++) await Task.Delay(100);
            }
            Assert.Equal(data, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task P2pUploadV2ChecksTheChecksumAndAnswersSuccess()
        {
            var channel = await Channel();
            var data = RandomBytes(100 * 1024);
            string temp = Path.Combine(_stun.Dir, "up2.anywhere");
            var request = new P2pUploadV2Request
            {
                ChannelId = channel.ID, TaskId = Guid.NewGuid().ToString(), Blob = NewBlob(), TempFilePath = temp, FileName = "up2.bin", Size = data.Length,
                Checksum = await Checksum(data)
            };
            Assert.Equal((int)FileManagerResult.Success, (int)await FileManager(request));
            using (var worker = await OpenTask(channel, request.TaskId, request.Blob))
            {
                Write(worker, request.Blob, data);
                Assert.Equal("Success", Encoding.UTF8.GetString(Read(worker, request.Blob, 1)));
            }
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_stun.Dir, "up2.bin")));
            Assert.False(File.Exists(temp));
        }

        static P2pUploadV2Request UploadV2(SignalingSender channel, string temp, string fileName, long size, string checksum) =>
            new P2pUploadV2Request { ChannelId = channel.ID, TaskId = Guid.NewGuid().ToString(), Blob = NewBlob(), TempFilePath = temp, FileName = fileName, Size = size, Checksum = checksum };

        [Fact]
        public async Task P2pUploadV2ResumesThePartialTempFile()
        {
            var channel = await Channel();
            var data = RandomBytes(110 * 1024);
            string temp = Path.Combine(_stun.Dir, "resume2.anywhere");
            File.WriteAllBytes(temp, data.Take(40 * 1024).ToArray());
            var request = UploadV2(channel, temp, "resume2.bin", data.Length, await Checksum(data));
            Assert.Equal((int)FileManagerResult.Success, (int)await FileManager(request));
            using (var worker = await OpenTask(channel, request.TaskId, request.Blob))
            {
                worker.ReceiveTimeout = 10000;
                Write(worker, request.Blob, data.Skip(40 * 1024).ToArray());
                Assert.Equal("Success", Encoding.UTF8.GetString(Read(worker, request.Blob, 1)));
            }
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_stun.Dir, "resume2.bin")));
        }

        [Fact]
        public async Task P2pUploadV2WithAWrongChecksumAnswersFailed()
        {
            var channel = await Channel();
            var data = RandomBytes(90 * 1024);
            string temp = Path.Combine(_stun.Dir, "bad.anywhere");
            var request = UploadV2(channel, temp, "bad.bin", data.Length, await Checksum(data.Reverse().ToArray()));
            Assert.Equal((int)FileManagerResult.Success, (int)await FileManager(request));
            using (var worker = await OpenTask(channel, request.TaskId, request.Blob))
            {
                worker.ReceiveTimeout = 10000;
                Write(worker, request.Blob, data);
                Assert.Equal("Failed", Encoding.UTF8.GetString(Read(worker, request.Blob, 1)));
            }
            Assert.False(File.Exists(temp));
            Assert.False(File.Exists(Path.Combine(_stun.Dir, "bad.bin")));
        }

        [Fact]
        public async Task ThumbnailP2PSendsThumbnailsOfTheRequestedDimension()
        {
            var channel = await Channel();
            string path = Path.Combine(_stun.Dir, "pic.png");
            using (var bmp = new System.Drawing.Bitmap(200, 100)) bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            var request = new ThumbsP2PRequest { ChannelId = channel.ID, TaskId = Guid.NewGuid().ToString(), Blob = NewBlob(), Paths = new[] { path }, Dimension = 64 };
            var response = (ThumbsP2PResponse)await FileManager(request);
            Assert.Equal((int)ErrorCode.ALL_OK, response.Result);
            byte[] blob;
            using (var worker = await OpenTask(channel, request.TaskId, request.Blob))
                blob = Read(worker, request.Blob, response.Size);
            Assert.Equal(response.Checksum, await Checksum(blob));
            var thumbs = ProtoBuf.Serializer.Deserialize<ThumbsResponse>(new MemoryStream(blob));
            Assert.Equal(64, thumbs.ThumbnailReturnInfos.Single().FinalWidth);
        }

        [Fact]
        public async Task P2pPeerGoneEndsTheTaskWithoutTheFile()
        {
            var channel = await Channel();
            var data = RandomBytes(100 * 1024);
            string temp = Path.Combine(_stun.Dir, "gone.anywhere");
            var request = new P2pUploadV2Request { ChannelId = channel.ID, TaskId = Guid.NewGuid().ToString(), Blob = NewBlob(), TempFilePath = temp, FileName = "gone.bin", Size = data.Length * 2, Checksum = "x" };
            Assert.Equal((int)FileManagerResult.Success, (int)await FileManager(request));
            using (var worker = await OpenTask(channel, request.TaskId, request.Blob))
                Write(worker, request.Blob, data);
            for (int i = 0; i < 50 && P2pTransferTaskManager.Instance.GetTask(request.TaskId) != null; i++) await Task.Delay(100);
            Assert.Null(P2pTransferTaskManager.Instance.GetTask(request.TaskId));
            Assert.False(File.Exists(Path.Combine(_stun.Dir, "gone.bin")));
        }

        [Fact]
        public async Task P2pPeerResetBeforeTheReplyEndsTheTask()
        {
            var channel = await Channel();
            var data = RandomBytes(100 * 1024);
            var request = UploadV2(channel, Path.Combine(_stun.Dir, "reset.anywhere"), "reset.bin", data.Length, await Checksum(data));
            Assert.Equal((int)FileManagerResult.Success, (int)await FileManager(request));
            var worker = await OpenTask(channel, request.TaskId, request.Blob);
            Write(worker, request.Blob, data);
            worker.LingerState = new LingerOption(true, 0);
            worker.Close();
            for (int i = 0; i < 50 && P2pTransferTaskManager.Instance.GetTask(request.TaskId) != null; i++) await Task.Delay(100);
            Assert.Null(P2pTransferTaskManager.Instance.GetTask(request.TaskId));
        }
    }
}
