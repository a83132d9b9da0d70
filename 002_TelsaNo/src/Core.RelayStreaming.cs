using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;
using BRIVERIA.Galteno.RemoteDesktop.Utility;
using BRIVERIA.Galteno.Streaming;

namespace BRIVERIA.Galteno
{
    internal partial class Core : GaltenoLog
    {
        private enum AgentStatus
        {
            RdpRelay = 0x1,
            RdpP2p = 0x2,
            RdpTcp = 0x4,
            StreamingRelay = 0x10,
            StreamingP2p = 0x20,
            StreamingTcp = 0x40,
            FileRelay = 0x100,
            FileP2p = 0x200
        }

        public async Task PlayStreamingByRelay(string fileName)
        {
            if (_localStreamingServer == null)
            {
                if (Path.GetExtension(fileName).Equals(".mp4"))
                {
                    string taskId = Guid.NewGuid().ToString();
                    try
                    {
                        var connectorAndFileNameId = await CreateWebSocketRelayConnector(taskId, fileName, 1);
                        WebSocketRelayConnector wSRelayConnector = connectorAndFileNameId.Item1;
                        string fileNameId = connectorAndFileNameId.Item2;

                        _localStreamingServer = new TcpListener(IPAddress.Loopback, 0);
                        _localStreamingServer.Start();
                        _ = Task.Run(async () =>
                        {
                            TcpClient client = _localStreamingServer.AcceptTcpClient();
                            LogCritical($"[PlayStreamingByRelay] Tcp connection: {client.Client.RemoteEndPoint} accepted");
                            RelayProxyChannel relayProxyChannel = new RelayProxyChannel(wSRelayConnector);
                            StreamingProxyClientTask streamingTask = new StreamingProxyClientTask(client, relayProxyChannel, 65536);
                            this._streamingReqs.Add(streamingTask);
                            LogDebug($"[PlayStreamingByRelay] {_streamingReqs.Count} tcp connection is running");
                            streamingTask.Disposed += (s, e) =>
                            {
                                try
                                {
                                    relayProxyChannel?.Dispose();

                                    if (wSRelayConnector.State != WebSocketState.Closed)
                                    {
                                        wSRelayConnector?.Close();
                                    }
                                    this._streamingReqs.Remove(streamingTask);
                                    LogDebug($"[PlayStreamingByRelay] {_streamingReqs.Count} tcp connection remained");
                                }
                                catch { }
                            };
                            streamingTask.Start();

                            while (true)
                            {
                                TcpClient newClient = null;
                                try
                                {
                                    newClient = _localStreamingServer.AcceptTcpClient();
                                    LogCritical($"[PlayStreamingByRelay] New tcp connection: {newClient.Client.RemoteEndPoint} accepted");
                                    try
                                    {
                                        Tuple<WebSocketRelayConnector, string> newConnectorAndFileNameId = await CreateWebSocketRelayConnector(taskId, fileName, 0);
                                        WebSocketRelayConnector wSRelayNewConnector = newConnectorAndFileNameId.Item1;

                                        RelayProxyChannel relayProxyNewChannel = new RelayProxyChannel(wSRelayNewConnector);
                                        StreamingProxyClientTask streamingNewTask = new StreamingProxyClientTask(newClient, relayProxyNewChannel, 65536);
                                        this._streamingReqs.Add(streamingNewTask);
                                        LogDebug($"[PlayStreamingByRelay] {_streamingReqs.Count} tcp connection is running");
                                        streamingNewTask.Disposed += (s, e) =>
                                        {
                                            try
                                            {
                                                relayProxyNewChannel?.Dispose();

                                                if (wSRelayNewConnector.State != WebSocketState.Closed)
                                                {
                                                    wSRelayNewConnector?.Close();
                                                }
                                                this._streamingReqs.Remove(streamingNewTask);
                                                LogDebug($"[PlayStreamingByRelay] {_streamingReqs.Count} tcp connection remained");
                                            }
                                            catch { }
                                        };
                                        streamingNewTask.Start();
                                    }
                                    catch (Exception ex)
                                    {
                                        LogCritical($"[PlayStreamingByRelay] Create relay proxy new channel exception occured: {ex.ToString()}");
                                        newClient?.Close();
                                    }

                                }
                                catch (Exception ex)
                                {
                                    LogDebug($"[PlayStreamingByRelay] Accept new connection exception occured: {ex.ToString()}");
                                    break;
                                }
                            }
                        });

                        PlayVideo(((IPEndPoint)_localStreamingServer.LocalEndpoint).Port, fileNameId, taskId, channelType: (int)StreamingChannelType.Relay);
                    }
                    catch (Exception ex)
                    {
                        LogCritical($"[PlayStreamingByRelay] Exception: {ex.ToString()}");
                    }
                }
            }
        }
    }
}
