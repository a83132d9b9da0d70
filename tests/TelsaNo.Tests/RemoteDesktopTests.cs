using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.RemoteDesktop.Rpc;
using BRIVERIA.Galteno.RemoteDesktop.Rpc.Message;
using BRIVERIA.Galteno.RemoteDesktop.Utility;
using BRIVERIA.Galteno.Signaling;
using Microsoft.Win32;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;
using ZACommandWrapper.Connectivity;

namespace TelsaNo.Tests
{
    [Collection("Core")]
    public class RemoteDesktopTests : IDisposable
    {
        const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        const string LsaKey = @"SYSTEM\CurrentControlSet\Control\Lsa";

        readonly RelayServerFixture _relay;

        public RemoteDesktopTests(RelayServerFixture relay)
        {
            // the proxies forward on blocking pool threads, beside those earlier tests' channels still hold
            ThreadPool.SetMinThreads(64, 64);
            _relay = relay;
        }

        public void Dispose()
        {
            _relay.Logout();
            Registry.LocalMachine.CreateSubKey(TerminalServerKey).DeleteValue("fDenyTSConnections", false);
            Registry.LocalMachine.CreateSubKey(LsaKey).DeleteValue("LimitBlankPasswordUse", false);
        }

        static async Task<object> Send(byte[] request)
        {
            return RpcResponse.Unpack((await Answer(request)).ToArray()).Content;
        }

        // the body the "Rdp" handler answers the request with
        static async Task<MemoryStream> Answer(byte[] request)
        {
            var handler = (IOnPremiseInProcHandler)Activator.CreateInstance(
                Assembly.Load("TelsaNo").GetType("BRIVERIA.Galteno.RemoteDesktop.InProcService.RdpProxyHandler", true));
            var response = new FileManagerHandlerTests.Response();
            await handler.ProcessRequest(new FileManagerHandlerTests.Request { Url = "Rdp", Stream = new MemoryStream(request) }, response, CancellationToken.None, new OnPremiseTargetRequestContext());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (MemoryStream)response.Stream;
        }

        // The host's RDP service: an echo on the RDP port, 3389.
        static TcpListener StartRdpService()
        {
            var listener = new TcpListener(IPAddress.Loopback, 3389);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = client.GetStream().CopyToAsync(client.GetStream());
                }
            });
            return listener;
        }

        // what an RDP client connected to the port gets back for the text it sends, then runs whileConnected
        static string RoundTrip(int port, string text, Action whileConnected = null)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                client.ReceiveTimeout = 10000;
                var sent = Encoding.UTF8.GetBytes(text);
                client.GetStream().Write(sent, 0, sent.Length);
                var back = new byte[sent.Length];
                for (int n = 0; n < back.Length;)
                    n += client.GetStream().Read(back, n, back.Length - n);
                whileConnected?.Invoke();
                return Encoding.UTF8.GetString(back);
            }
        }

        [Fact]
        public async Task P2pProxyCarriesBytesToTheRdpServiceAndBack()
        {
            int stunPort = RelayServerFixture.FreePort();
            var stun = Process.Start(new ProcessStartInfo("turnserver", $"-n --listening-ip=127.0.0.1 --listening-port={stunPort} --stun-only --no-tls --no-dtls --no-cli --no-stdout-log") { UseShellExecute = false });
            var rdp = StartRdpService();
            var udp = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                await Core.Instance.RdpEnable(true);
                udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                udp.ReceiveTimeout = 10000;
                var signaling = await SignalingReceiverManager.Instance.Start("127.0.0.1", stunPort.ToString(), new SignalingRequest
                {
                    RequestID = "rdp-client",
                    PublicIP = "127.0.0.1",
                    PublicPort = ((IPEndPoint)udp.LocalEndPoint).Port.ToString(),
                    LocalIP = string.Empty,
                }, "rdp-host");
                Assert.True(signaling.Result);
                var host = new IPEndPoint(IPAddress.Loopback, int.Parse(signaling.PublicPort));
                udp.SendTo(new byte[1], host);
                udp.Receive(new byte[2048]);
                var link = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
                link.Bind(udp);
                link.Connect(host);
                Assert.True(SpinWait.SpinUntil(() => SignalingReceiverManager.Instance.IsConnected("rdp-client"), 5000));

                var blob = Encoding.UTF8.GetBytes("p2p-rdp-blob");
                var started = (StartP2pProxyResponse)await Send(RpcRequest.Pack(new StartP2pProxyRequest { ChannelId = "rdp-client", TaskId = "rdp-task", Blob = blob, LinkName = "client" }));
                Assert.Equal((int)RdpSettingState.Ready, started.Result);

                // The client's side of the task channel
                var agent = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
                agent.Bind(udp);
                agent.Connect(host);
                var hello = Encoding.UTF8.GetBytes(signaling.Token + "rdp-task");
                agent.Send(P2pTransSecurityHelper.Encrypt(Encoding.UTF8.GetBytes(signaling.SecretKey), hello, hello.Length));
                var ack = new byte[48];
                Assert.Equal("rdp-task", Encoding.UTF8.GetString(P2pTransSecurityHelper.Decrypt(blob, ack, agent.Receive(ack, 0, ack.Length))));
                var channel = new UdtProxyChannel(agent, blob);
                var sent = Encoding.UTF8.GetBytes("rdp bytes over p2p");
                await channel.SendAsync(sent);
                var back = new byte[sent.Length];
                for (int n = 0; n < back.Length;)
                {
                    var read = channel.ReceiveAsync(back, n, back.Length - n);
                    Assert.True(read.Wait(10000));
                    n += read.Result;
                }
                Assert.Equal(sent, back);
                channel.Dispose();
                link.Close();
            }
            finally
            {
                SignalingReceiverManager.Instance.Close("rdp-client");
                udp.Close();
                rdp.Stop();
                stun.Kill();
            }
        }

        [Fact]
        public async Task RelayProxyCarriesBytesToTheRdpServiceAndBack()
        {
            var rdp = StartRdpService();
            try
            {
                await _relay.Login("cus-relay");
                await Core.Instance.RdpEnable(true);
                // The client's end: its own relay ticket, paired by the host's, and an RDP proxy agent on a local port
                var ticket = await Core.Instance.GetWebSocketTicket();
                var agent = new RdpProxyAgent(new RelayProxyChannel(await Core.Instance.CreateRdpRelayConnector(ticket, null, 1)));

                var started = (StartRelayProxyResponse)await Send(RpcRequest.Pack(new StartRelayProxyRequest { Ticket = ticket.Ticket }));
                Assert.Equal((int)RdpSettingState.Ready, started.Result);
                Assert.Equal(1, Core.Instance.RdpRelayCount);

                int before = RelayServerFixture.Traced("Connection to RDP service is closed on remote device");
                // disposed while its RDP client is connected: the host's answer to its request to close the conversation is awaited and arrives
                Assert.Equal("rdp bytes over the relay", RoundTrip(agent.Start(0), "rdp bytes over the relay", agent.Dispose));
                Assert.True(RelayServerFixture.WaitUntil(() => RelayServerFixture.Traced("Connection to RDP service is closed on remote device") > before));
            }
            finally
            {
                rdp.Stop();
            }
        }

        // Core's relay connector, the channel of the WebSocket RDP proxies, paired with a peer's; what the peer receives: texts, "binary" for a binary message
        async Task<WebSocketRelayConnector> PairWithCoreRelayConnector(string cusid, BlockingCollection<string> received)
        {
            await _relay.Login(cusid);
            var ticket = await Core.Instance.GetWebSocketTicket();
            Assert.True(await Core.Instance.WsRelayConnector.CreateRdpRelayConnectionAsync(_relay.Url, cusid, ticket.Ticket, ticket.Code, "", 0));
            var peer = await Core.Instance.CreateRdpRelayConnector(await Core.Instance.GetWebSocketTicket(), ticket.Ticket, 1);
            peer.AddMessageHandler((s, e) => received.Add(e.Data.Type == WebSocketMessageType.Text ? e.Data.Text : "binary"));
            return peer;
        }

        // the peer's next message, within 10 s
        static string Next(BlockingCollection<string> received)
        {
            Assert.True(received.TryTake(out string next, 10000));
            return next;
        }

        // both WebSocket RDP proxies stopped, Core's relay connector and the peer's closed
        static void StopWebSocketRdp(WebSocketRelayConnector peer)
        {
            Core.Instance.WsRelayConnector.Close();
            WebSocketRdpProxy.Instance.Stop();
            WebSocketRdpServerForwarder.Instance.Stop();
            peer.Close();
        }

        // A Reconnect restarts the proxy and is not sent back; its local RDP client's leaving asks for one.
        [Fact]
        public async Task WebSocketRdpProxyRestartsOnReconnectAndAsksForOneWhenItsClientLeaves()
        {
            var received = new BlockingCollection<string>();
            var peer = await PairWithCoreRelayConnector("cus-wsproxy", received);
            try
            {
                WebSocketRdpProxy.Instance.Start();
                await peer.SendAsync(Encoding.UTF8.GetBytes("Reconnect"), WebSocketMessageType.Text, true);
                await Task.Delay(500);
                using (var client = new TcpClient("127.0.0.1", 3390))
                {
                    client.GetStream().Write(new byte[1], 0, 1);
                    Assert.Equal("binary", Next(received));
                }

                Assert.Equal("Reconnect", Next(received));
            }
            finally
            {
                StopWebSocketRdp(peer);
            }
        }

        // A Reconnect reconnects the forwarder to the RDP service and is not sent back; the service's leaving asks for one.
        [Fact]
        public async Task WebSocketRdpServerForwarderReconnectsOnReconnectAndAsksForOneWhenTheServiceLeaves()
        {
            var rdp = new TcpListener(IPAddress.Loopback, 3389);
            rdp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            rdp.Start();
            var received = new BlockingCollection<string>();
            var peer = await PairWithCoreRelayConnector("cus-wsforwarder", received);
            try
            {
                WebSocketRdpServerForwarder.Instance.ConnectAsync();
                using (rdp.AcceptTcpClient())
                {
                    await peer.SendAsync(Encoding.UTF8.GetBytes("Reconnect"), WebSocketMessageType.Text, true);
                    using (var service = rdp.AcceptTcpClient())
                    {
                        service.GetStream().Write(new byte[1], 0, 1);
                        Assert.Equal("binary", Next(received));
                    }
                }

                Assert.Equal("Reconnect", Next(received));
            }
            finally
            {
                StopWebSocketRdp(peer);
                rdp.Stop();
            }
        }

        [Fact]
        public async Task RdpSettingsAreReadAndWrittenInTheRegistry()
        {
            Registry.LocalMachine.CreateSubKey(LsaKey).SetValue("LimitBlankPasswordUse", 0, RegistryValueKind.DWord);

            Assert.True(await Core.Instance.RdpEnable(true));
            Assert.True(Core.Instance.RdpCheckSupport());
            Assert.True(Core.Instance.RdpCheckLoginAllowed());
            Assert.True(Core.Instance.RdpCheckNoPasswordAllowed());
            Assert.True(await Core.Instance.RdpEnable(false));
            Assert.False(Core.Instance.RdpCheckLoginAllowed());
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(TerminalServerKey).GetValue("fDenyTSConnections"));
        }

        [Fact]
        public async Task UpdateRdpCapabilitySendsTheChangedRdpSettings()
        {
            Registry.LocalMachine.CreateSubKey(TerminalServerKey).SetValue("fDenyTSConnections", 1);
            string link = await _relay.Login("cus-rdp");
            Assert.True(await Core.Instance.RdpEnable(true));
            Registry.LocalMachine.CreateSubKey(LsaKey).SetValue("LimitBlankPasswordUse", 0, RegistryValueKind.DWord);

            Assert.True(await Core.Instance.UpdateRdpCapability());
            Assert.Equal((int)(ClientCapability.Support | ClientCapability.RemoteDesktop | ClientCapability.RemoteLoginAllowed | ClientCapability.AllowNoPasswordRDP),
                (int)_relay.Status(link)["capability"]);

            Assert.True(await Core.Instance.RdpEnable(false));
            Registry.LocalMachine.CreateSubKey(LsaKey).SetValue("LimitBlankPasswordUse", 1, RegistryValueKind.DWord);
            Assert.True(await Core.Instance.UpdateRdpCapability());
            Assert.Equal((int)(ClientCapability.Support | ClientCapability.RemoteDesktop), (int)_relay.Status(link)["capability"]);
        }

        // StartTcpProxy listens on the LAN address of the signaling channel, which a run on 127.0.0.1 has not: the proxy server is started as the handler would.
        [Fact]
        public async Task TcpProxyCarriesBytesToTheRdpServiceAndStopTcpProxyStopsIt()
        {
            var rdp = StartRdpService();
            try
            {
                Assert.True(RdpTcpProxyServer.Instance.Start(IPAddress.Loopback, 0, "client", 3389));
                Assert.Equal("rdp bytes over tcp", RoundTrip(RdpTcpProxyServer.Instance.ListeningPort, "rdp bytes over tcp"));

                Assert.Equal(0, ((StopTcpProxyResponse)await Send(RpcRequest.Pack(new StopTcpProxyRequest()))).Result);
                Assert.True(RdpTcpProxyServer.Instance.IsStopped);
            }
            finally
            {
                rdp.Stop();
            }
        }

        [Fact]
        public async Task StopTcpProxyDuringASessionFreesItsPort()
        {
            var rdp = StartRdpService();
            try
            {
                Assert.True(RdpTcpProxyServer.Instance.Start(IPAddress.Loopback, 0, "client", 3389));
                int port = RdpTcpProxyServer.Instance.ListeningPort;
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    client.ReceiveTimeout = 10000;
                    client.GetStream().Write(new byte[] { 1 }, 0, 1);
                    Assert.Equal(1, client.GetStream().Read(new byte[1], 0, 1));

                    await Send(RpcRequest.Pack(new StopTcpProxyRequest()));
                    Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                }
                await Task.Delay(500);

                Assert.True(RdpTcpProxyServer.Instance.Start(IPAddress.Loopback, port, "client", 3389));
            }
            finally
            {
                RdpTcpProxyServer.Instance.ActiveClose();
                rdp.Stop();
            }
        }

        // The RDP service ends the session: the proxy ends the client's connection too.
        [Fact]
        public void TcpProxyClosesTheClientWhenTheRdpServiceCloses()
        {
            var rdp = new TcpListener(IPAddress.Loopback, 3389);
            rdp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            rdp.Start();
            try
            {
                Assert.True(RdpTcpProxyServer.Instance.Start(IPAddress.Loopback, 0, "client", 3389));
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, RdpTcpProxyServer.Instance.ListeningPort);
                    rdp.AcceptTcpClient().Close();
                    client.ReceiveTimeout = 10000;

                    Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                }
            }
            finally
            {
                RdpTcpProxyServer.Instance.ActiveClose();
                rdp.Stop();
            }
        }

        [Fact]
        public async Task StopOfATcpProxyThatIsNotRunningSucceeds()
        {
            var result = (StopTcpProxyResponse)await Send(RpcRequest.Pack(new StopTcpProxyRequest()));

            Assert.Equal(0, result.Result);
            Assert.True(RdpTcpProxyServer.Instance.IsStopped);
        }

        [Fact]
        public async Task RequestThatDoesNotUnpackIsAnsweredWithAnEmptyBody()
        {
            Assert.Equal(0, (await Answer(Encoding.UTF8.GetBytes("not a request"))).Length);
        }

        public static IEnumerable<object[]> StartRequests => new[]
        {
            new object[] { RpcRequest.Pack(new StartRelayProxyRequest { Ticket = "t1" }) },
            new object[] { RpcRequest.Pack(new StartP2pProxyRequest { ChannelId = "c1", TaskId = "t1", Blob = new byte[16], LinkName = "l1" }) },
            new object[] { RpcRequest.Pack(new StartTcpProxyRequest { ChannelId = "c1", LinkName = "l1" }) },
        };

        [Theory]
        [MemberData(nameof(StartRequests))]
        public async Task StartIsRefusedWhileRdpIsOff(byte[] request)
        {
            await Core.Instance.RdpEnable(false);

            var result = await Send(request);

            Assert.Equal((int)RdpSettingState.NotAllowed, result.GetType().GetField("Result").GetValue(result));
        }
    }
}
