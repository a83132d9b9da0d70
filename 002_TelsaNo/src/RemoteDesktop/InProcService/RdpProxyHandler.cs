/*
 * Serves remote desktop control requests that reach this process through the relay connector as an
 * in-process handler. ProcessRequest buffers the request body and answers an empty one with a
 * fixed test text; otherwise DoActionForResult unpacks an RPC request, acts on its type and packs
 * a typed response. The handled types start a relay-based desktop proxy, register a UDT transfer
 * task for the task manager to connect later, start or reuse a local TCP proxy server, or close
 * that server. Both reply paths set status OK, and failures show up as an empty body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno.RemoteDesktop.Rpc;
using BRIVERIA.Galteno.RemoteDesktop.Rpc.Message;
using BRIVERIA.Galteno.RemoteDesktop.Utility;
using BRIVERIA.Galteno.Signaling;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;


namespace BRIVERIA.Galteno.RemoteDesktop.InProcService
{
    public class RdpProxyHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response,
                                        System.Threading.CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            LogDebug("RdpProxyHandler.ProcessRequest() -->");

            HttpResponseMessage httpRes = new HttpResponseMessage();

            using (MemoryStream reqStream = new MemoryStream())
            {
                await request.Stream.CopyToAsync(reqStream);

                // An empty body gets the fixed test text and header instead of an RPC call.
                if (reqStream.Length == 0)
                {
                    response.StatusCode = System.Net.HttpStatusCode.OK;
                    response.HttpHeaders = new Dictionary<string, string> { { "X-TTRELAY-RDPPROXY", "On-Premise Target" } };
                    response.Stream = new MemoryStream(Encoding.UTF8.GetBytes("Test InProcHandler [RdpProxyHandler]"));
                    return;
                }

                // A null result, from a failed unpack, an unknown type or an exception, becomes an
                // empty body, so the caller sees status OK with no content.
                var bufMemStr = new MemoryStream(await DoActionForResult(reqStream.ToArray(), ctx) ?? new byte[0]);
                response.StatusCode = System.Net.HttpStatusCode.OK;
                response.HttpHeaders = new Dictionary<string, string> { { "X-TTRELAY-RDPPROXY", "On-Premise Target" } };
                response.Stream = bufMemStr;
            }

            LogDebug("RdpProxyHandler.ProcessRequest() <--");
        }

        private async Task<byte[]> DoActionForResult(byte[] reqData, OnPremiseTargetRequestContext ctx)
        {
            // The work runs on the thread pool; any exception is logged and turned into null, so
            // ProcessRequest never sees it.
            return await Task.Run(async () =>
            {
                try
                {
                    byte[] result = null;
                    var req = RpcRequest.Unpack(reqData);
                    // Null from Unpack means the bytes did not form a request, and the caller gets
                    // only an empty body.
                    if (req == null)
                    {
                        LogCritical("RpcRequest.Unpack failed. Return null.");
                        return null;
                    }
                    LogCritical($"DoActionForResult() --> RpcType [{req.Type}] is matched.");

                    switch (req.Type)
                    {
                        case RpcType.StartRelayProxy:
                            {
                                // Content of another type makes the cast yield null, so the next
                                // line throws and the request ends in the catch with a null
                                // result.
                                var agentReq = req.Content as StartRelayProxyRequest;
                                LogDebug("Request to start proxy of remote desktop with [" + agentReq.Ticket + "].");
                                
                                var wsTicket = new WebSocketTicket(string.Empty, string.Empty);
                                RdpSettingState resultState = RdpSettingState.Ready;

                                // Each start request first checks whether desktop login is
                                // allowed; if not, the response carries NotAllowed and nothing is
                                // created.
                                if (Core.Instance.RdpCheckLoginAllowed() == true)
                                {
                                    // The WebSocket ticket is fetched only on this branch and
                                    // returned in the response; the relay connector opened with it
                                    // and the request's ticket is wrapped in a channel and a proxy
                                    // host started on port 3389.
                                    wsTicket = await Core.Instance.GetWebSocketTicket();

                                    var rdpConn = await Core.Instance.CreateRdpRelayConnector(wsTicket, agentReq.Ticket, 0);
                                    var channel = new RelayProxyChannel(rdpConn);
                                    var rdpProxy = new RdpProxyHost(channel);
                                    // When the proxy host is disposed, the relay count returns to
                                    // 0 and the channel and, unless already closed, the WebSocket
                                    // connection are shut; exceptions there are ignored.
                                    rdpProxy.Disposed += (s, e) =>
                                        {
                                            try
                                            {
                                                Core.Instance.RdpRelayCount = 0;

                                                // Kill layer-4 transmission
                                                channel.Dispose();
                                                if (rdpConn.State != System.Net.WebSockets.WebSocketState.Closed)
                                                {
                                                    rdpConn.Close();
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                // Ignore exception
                                            }
                                        };
                                    rdpProxy.Start(3389);
                                    // Set to 1 once the proxy has started; the Disposed handler
                                    // above sets it back to 0.
                                    Core.Instance.RdpRelayCount = 1;

                                    // A connector that is not ready yet reports ChannelFailed in
                                    // the response.
                                    if (!rdpConn.IsReady)
                                    {
                                        resultState = RdpSettingState.ChannelFailed;
                                    }
                                }
                                else
                                {
                                    LogDebug("Failed to start RDP proxy since RDP is login not allowed.");
                                    resultState = RdpSettingState.NotAllowed;
                                }

                                var res = new StartRelayProxyResponse() { Result = (int)resultState, Ticket = wsTicket.Ticket };

                                result = RpcResponse.Pack(RpcType.StartRelayProxy, res);
                                break;
                            }
                        case RpcType.StartP2pProxy:
                            {
                                var agentReq = req.Content as StartP2pProxyRequest;
                                LogDebug("Reqest to start P2P agent (UDT) of remote desktop proxy.");
                                
                                RdpSettingState resultState = RdpSettingState.Ready;

                                if (Core.Instance.RdpCheckLoginAllowed() == true)
                                {
                                    // Registration stores the task and makes sure its channel has
                                    // a UDT listener; the peer connects later and is matched to
                                    // this task by TaskId during the manager's Verification.
                                    // Register returns false for a duplicate TaskId or a channel
                                    // that cannot listen.
                                    var agent = new P2pRdpProxyTask(agentReq.TaskId, agentReq.ChannelId, agentReq.Blob, agentReq.LinkName);
                                    if (!agent.Register())
                                    {
                                        resultState = RdpSettingState.ChannelFailed;
                                    }
                                }
                                else
                                {
                                    LogDebug("Failed to start RDP proxy since RDP is login not allowed.");
                                    resultState = RdpSettingState.NotAllowed;
                                }

                                var res = new StartP2pProxyResponse() { Result = (int)resultState };

                                result = RpcResponse.Pack(RpcType.StartP2pProxy, res);
                                break;
                            }
                        case RpcType.StartTcpProxy:
                            {
                                var agentReq = req.Content as StartTcpProxyRequest;
                                LogDebug("Reqest to start P2P agent (TCP) of remote desktop proxy.");

                                // Port starts at 3389 and is sent back in the response even when
                                // the result is a failure.
                                int port = 3389;
                                RdpSettingState resultState = RdpSettingState.Ready;

                                if (Core.Instance.RdpCheckLoginAllowed() == true)
                                {
                                    var localEndPoint = SignalingReceiverManager.Instance.GetLocalEndPoint(agentReq.ChannelId);
                                    if (localEndPoint != null)
                                    {
                                        // RdpTcpProxyServer is one shared instance, so every
                                        // StartTcpProxy request uses the same server.
                                        var server = RdpTcpProxyServer.Instance;
                                        if (server.IsStopped)
                                        {
                                            LogCritical("[StartTcpProxy] Start RdpTcpProxyServer.");
                                            // The listen address is the text of the channel's
                                            // local endpoint up to its first colon; port 0 is
                                            // passed, and the server's ListeningPort is reported
                                            // after a successful start.
                                            if (server.Start(System.Net.IPAddress.Parse(localEndPoint.ToString().Split(':')[0]), 0, agentReq.LinkName, 3389))
                                            {
                                                port = server.ListeningPort;
                                            }
                                            else
                                            {
                                                resultState = RdpSettingState.ChannelFailed;
                                            }
                                        }
                                        else
                                        {
                                            LogCritical("[StartTcpProxy] RdpTcpProxyServer is running, return listenPort.");
                                            // A running server is reused: its activity check is
                                            // refreshed and its existing port returned, whatever
                                            // LinkName this request carries.
                                            server.SetActivityCheck();
                                            port = server.ListeningPort;
                                        }
                                    }
                                    else
                                    {
                                        LogCritical("Failed to get local endpoint.");
                                        resultState = RdpSettingState.ChannelFailed;
                                    }
                                }
                                else
                                {
                                    LogCritical("Failed to start RDP proxy since RDP is login not allowed.");
                                    resultState = RdpSettingState.NotAllowed;
                                }

                                var res = new StartTcpProxyResponse()
                                {
                                    Result = (int)resultState,
                                    Port = port
                                };

                                result = RpcResponse.Pack(RpcType.StartTcpProxy, res);
                                break;
                            }
                        case RpcType.StopTcpProxy:
                            {
                                var agentReq = req.Content as StopTcpProxyRequest;
                                LogDebug("Reqest to stop P2P agent (TCP) of remote desktop proxy.");
                                int resultValue = 0;
                                // The response always carries 0; the outcome of ActiveClose is not
                                // inspected.
                                RdpTcpProxyServer.Instance.ActiveClose("DoActionForResult");

                                var res = new StopTcpProxyResponse() { Result = resultValue };

                                result = RpcResponse.Pack(RpcType.StopTcpProxy, res);
                                break;
                            }
                        default:
                            {
                                // Unknown types leave result null, which ProcessRequest turns into
                                // an empty body.
                                LogDebug("Unknown request, do nothing.");
                                break;
                            }
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    LogCritical($"DoActionForResult() -> Error occurs.", ex);
                    return null;
                }
            });
        }

    }//--- End of class RdpProxyHandler

}//-- end of namespace
