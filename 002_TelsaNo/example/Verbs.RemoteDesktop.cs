// Example host of 002_TelsaNo: does the absent front-end agent's part, one verb per Core job.
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.RemoteDesktop.Rpc;
using BRIVERIA.Galteno.RemoteDesktop.Rpc.Message;
using BRIVERIA.Galteno.RemoteDesktop.Utility;

namespace TelsaNo.Example
{
    // The "Rdp" handler of this device asked through <server>relay/<link>/Rdp, as a remote client would
    static class RemoteDesktop
    {
        public static async Task<object> Rdp<T>(string server, T request) =>
            RpcResponse.Unpack(await new WebClient().UploadDataTaskAsync($"{server}relay/{Core.Instance.LinkName}/Rdp", RpcRequest.Pack(request))).Content;

        // sends <text> to the agent's local port as an RDP client would; what the RDP service sent back
        public static string RoundTrip(RdpProxyAgent agent, string text)
        {
            using (var client = new TcpClient("127.0.0.1", agent.Start(0)))
            {
                var sent = Encoding.UTF8.GetBytes(text);
                client.GetStream().Write(sent, 0, sent.Length);
                var back = new byte[sent.Length];
                int n = 0;
                while (n < back.Length)
                {
                    int read = client.GetStream().Read(back, n, back.Length - n);
                    if (read == 0)
                    {
                        break; // the RDP service closed: what it sent so far
                    }
                    n += read;
                }
                agent.Dispose();
                return Encoding.UTF8.GetString(back, 0, n);
            }
        }
    }

    // Remote desktop verbs: Core's RDP settings and the "Rdp" handler's proxies
    static partial class Verbs
    {
        static bool RdpSupport() => Core.Instance.RdpCheckSupport();

        static Task<bool> RdpEnable(bool enable) => Core.Instance.RdpEnable(enable);

        static bool RdpLoginAllowed() => Core.Instance.RdpCheckLoginAllowed();

        static bool RdpNoPasswordAllowed() => Core.Instance.RdpCheckNoPasswordAllowed();

        static Task<bool> RdpCapability() => Core.Instance.UpdateRdpCapability();

        // sends <text> through a relay proxy (StartRelayProxy) to this device's RDP port and returns what the RDP service answered
        static async Task<string> RdpRelay(string server, string text)
        {
            var ticket = await Core.Instance.GetWebSocketTicket();
            var connector = await Core.Instance.CreateRdpRelayConnector(ticket, null, 1);
            var agent = new RdpProxyAgent(new RelayProxyChannel(connector));
            StartRelayProxyResponse started;
            try
            {
                started = (StartRelayProxyResponse)await RemoteDesktop.Rdp(server, new StartRelayProxyRequest { Ticket = ticket.Ticket });
            }
            catch
            {
                connector.Close();
                throw;
            }
            if (started.Result != (int)RdpSettingState.Ready)
            {
                connector.Close(); // the agent never started: its relay connection goes unused
                return $"StartRelayProxy: {(RdpSettingState)started.Result}";
            }
            return RemoteDesktop.RoundTrip(agent, text);
        }

        // sends <text> through a P2P proxy (StartP2pProxy) on the channel that `signaling` opened to this device
        static async Task<string> RdpP2p(string server, string text)
        {
            var request = new StartP2pProxyRequest { ChannelId = Core.Instance.LinkName, TaskId = Guid.NewGuid().ToString(), Blob = new byte[16], LinkName = Core.Instance.LinkName };
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(request.Blob);
            }
            var started = (StartP2pProxyResponse)await RemoteDesktop.Rdp(server, request);
            if (started.Result != (int)RdpSettingState.Ready)
            {
                return $"StartP2pProxy: {(RdpSettingState)started.Result}";
            }
            return RemoteDesktop.RoundTrip(new RdpProxyAgent(await Core.Instance.CreateUdtProxyChannel(request.TaskId, request.Blob)), text);
        }

        // asks for the TCP proxy (StartTcpProxy) on the P2P channel that `signaling` opened to this device; its state and port
        static async Task<string> RdpTcp(string server)
        {
            var started = (StartTcpProxyResponse)await RemoteDesktop.Rdp(server, new StartTcpProxyRequest { ChannelId = Core.Instance.LinkName, LinkName = Core.Instance.LinkName });
            return $"{(RdpSettingState)started.Result} {started.Port}";
        }

        static async Task<int> RdpStopTcp(string server) => ((StopTcpProxyResponse)await RemoteDesktop.Rdp(server, new StopTcpProxyRequest())).Result;
    }
}
