/*
 * Handles one in-process relay request that carries a packed streaming RPC, and returns a packed
 * reply that starts or stops a streaming session. ProcessRequest buffers the request body. An
 * empty body gets a fixed text reply. Any other body goes to DoActionForResult on a thread-pool
 * task, which unpacks it, refuses start commands once GetReqCount reaches 10, and switches on the
 * command. Each start branch checks that the file exists and that the client cusid (or the
 * provider's own) has Get rights. It then builds a P2P, relay or TCP channel, starts the shared
 * streaming server, and records the file in Core.Instance.StreamingList under a new GUID;
 * StopStreaming later uses that GUID as FileNameId to remove the entry. An unpack failure, an
 * unknown command or an exception yields null, which ProcessRequest sends as an empty 200 body.
 */
using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.RuleManagement.Utility;
using BRIVERIA.Galteno.Signaling;
using BRIVERIA.Galteno.Streaming.RPC;
using BRIVERIA.Galteno.Streaming.RPC.Message;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using BRIVERIA.Galteno.RemoteDesktop.Utility;

namespace BRIVERIA.Galteno.Streaming
{
    /// <summary>
    /// Has no instance fields, so each request is handled on its own; all shared state lives in the
    /// Core, RuleManager, signaling and proxy-manager singletons.
    /// </summary>
    public class StreamingProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        /// <summary>
        /// Always answers 200 with the same marker header, even when a command failed, so callers
        /// learn the outcome only from the status packed inside the body, or from an empty body
        /// when nothing could be produced.
        /// </summary>
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            LogDebug("[ProcessRequest] Start ----->");
            // Declared outside the using block so that the reply stream outlives the disposal of
            // reqStream and can be handed to the relay after it.
            MemoryStream responseStream;
            using (MemoryStream reqStream = new MemoryStream())
            {
                // get request data from thttp/relay
                await request.Stream.CopyToAsync(reqStream);

                // An empty body never reaches the RPC layer; it gets the plain text reply below
                // and returns before any unpacking or counting.
                if (reqStream.Length == 0)
                {
                    // test webregistered response
                    response.StatusCode = System.Net.HttpStatusCode.OK;
                    response.HttpHeaders = new System.Collections.Generic.Dictionary<string, string>()
                    {
                        { "X-TTRELAY-RDPPROXY", "On-Premise Target" },
                    };
                    response.Stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes($"Test InProcHandler [{nameof(StreamingProcHandler)}]"));
                    return;
                }

                // ToArray copies the buffered body. A null result from an unpack failure, an
                // unknown command or a caught exception turns into a null stream here.
                byte[] result = await DoActionForResult(reqStream.ToArray(), ctx);
                responseStream = result == null ? null : new MemoryStream(result);
            }

            response.StatusCode = System.Net.HttpStatusCode.OK;
            response.HttpHeaders = new System.Collections.Generic.Dictionary<string, string>()
            {
                { "X-TTRELAY-RDPPROXY", "On-Premise Target" },
            };
            // Substitutes a zero-length stream for a null result, so response.Stream is always set
            // when this method completes normally.
            response.Stream = responseStream == null ? new MemoryStream(System.Text.Encoding.UTF8.GetBytes("")) : responseStream;

            LogDebug("[ProcessRequest] End <-----");
        }

        /// <summary>
        /// Runs the whole dispatch inside Task.Run and returns the packed reply or null. Every
        /// start branch climbs the same ladder: file exists, rights granted, channel built, server
        /// started, GUID registered. The first step that fails fixes the status, and the reply is
        /// still packed, with an empty FileNameId.
        /// </summary>
        private async Task<byte[]> DoActionForResult(byte[] reqData, OnPremiseTargetRequestContext ctx)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    // Unpack data
                    StreamingRequest request = StreamingRequest.Unpack(reqData);
                    // A body that cannot be unpacked gets no reply payload at all, not a packed
                    // error status.
                    if (request == null)
                    {
                        LogCritical($"RpcRequest.Unpack failed. Return null.");
                        return null;
                    }
                    LogCritical($"{nameof(DoActionForResult)}() --> RpcType [{request.Cmd}] is matched.");

                    // Check max request
                    if (GetReqCount() >= 10 && request.Cmd != StreamingCommand.StopStreaming)
                    {
                        LogCritical($"[{nameof(DoActionForResult)}] Provider has reached maximum number of streaming request");
                        // The limit reply carries only the command and LimitReached. Example: 4
                        // P2P + 3 relay + 3 TCP sessions give 10, so every start command stops
                        // here, while StopStreaming still goes through so the count can drop.
                        return StreamingResponse.Pack(request.Cmd, (int)StreamingStatus.LimitReached);
                    }

                    // Cusid empty then get provider cusid
                    string requestCusid = request.ClientCusid;
                    // A missing or empty cusid falls back to the provider's own cusid from Core,
                    // so the rights checks below then run against the provider itself.
                    if (requestCusid == null || requestCusid.Length == 0)
                    {
                        requestCusid = Core.Instance.Cusid;
                        LogDebug($"{nameof(DoActionForResult)}() --> [{request.Cmd}] Cusid not found in request content.");
                    }

                    switch (request.Cmd)
                    {
                        case StreamingCommand.StartP2pStreaming:
                            {
                                LogCritical("[DoActionForResult] Reqest to start P2P streaming.");

                                // The as-cast yields null when Content is of another type; reading
                                // FileName then throws, and the outer catch returns null.
                                StartP2pStreamingRequest reqContent =
                                    request.Content as StartP2pStreamingRequest;
                                LogCritical($"[{nameof(DoActionForResult)}] Reqest to play: {reqContent.FileName}.");

                                // Default status
                                StreamingStatus resultStatus = StreamingStatus.Ready;
                                // Stays empty unless every step succeeds, so an empty id in the
                                // reply means no StreamingList entry was created.
                                string resultFileNameId = string.Empty;

                                // File.Exists returns false for null, empty or invalid paths as
                                // well as missing files, so all of these report NotFound.
                                if (File.Exists(reqContent.FileName))
                                {
                                    // Check streaming rights before processing
                                    if (RuleManager.Instance.CheckFMRightsByCusid(reqContent.FileName, FileManager.Utility.DefinedData.FileManagerRights.Get, requestCusid))
                                    {
                                        // P2P
                                        StreamingProxyServerMgrTask task = new StreamingProxyServerMgrTask(reqContent.TaskId, reqContent.ChannelId, reqContent.Blob, reqContent.LinkName);
                                        // When registration fails nothing else has been created,
                                        // so this branch only sets ChannelFailed and has nothing
                                        // to undo.
                                        if (task.Register())
                                        {
                                            LogDebug($"[{nameof(DoActionForResult)}] Task register success.");
                                            // StartStreamingServer is called on every start
                                            // request. On success the loop below retries TryAdd
                                            // with a fresh GUID until the key is unused, so the
                                            // returned FileNameId is unique within StreamingList.
                                            if (Core.Instance.StartStreamingServer())
                                            {
                                                while (!Core.Instance.StreamingList.TryAdd(resultFileNameId = Guid.NewGuid().ToString(), reqContent.FileName)) ;
                                            }
                                            else
                                            {
                                                LogCritical($"[{nameof(DoActionForResult)}] Start Streaming Server failed.");
                                                // Closes the task registered just above, so a failed
                                                // server start leaves no P2P task behind.
                                                task.Close($"{nameof(DoActionForResult)}");
                                                resultStatus = StreamingStatus.ServerFailed;
                                            }
                                        }
                                        else
                                        {
                                            LogCritical($"[{nameof(DoActionForResult)}] Task register failed.");
                                            resultStatus = StreamingStatus.ChannelFailed;
                                        }
                                    }
                                    else
                                    {
                                        LogCritical("[StartP2pStreaming] Access Denied.");
                                        resultStatus = StreamingStatus.NotAllowed;
                                    }
                                }
                                else
                                {
                                    LogCritical($"[{nameof(DoActionForResult)}] {reqContent.FileName} does not exist.");
                                    resultStatus = StreamingStatus.NotFound;
                                }

                                // Built on every path; Result carries the status as an int, and
                                // FileNameId is non-empty only when the entry was added.
                                StartP2pStreamingResponse res = new StartP2pStreamingResponse()
                                {
                                    Result = (int)resultStatus,
                                    FileNameId = resultFileNameId
                                };

                                return StreamingResponse.Pack(StreamingCommand.StartP2pStreaming, res);
                            }
                        case StreamingCommand.StartRelayStreaming:
                            {
                                LogCritical("[DoActionForResult] Reqest to start relay streaming.");

                                StartRelayStreamingRequest reqContent =
                                    request.Content as StartRelayStreamingRequest;
                                // The value sent by the client is deliberately replaced by
                                // [hidden] in the log; only the file name, task id and Request
                                // flag are written.
                                LogCritical($"[{nameof(DoActionForResult)}] Reqest to play: {reqContent.FileName}, with ticket: [hidden] " +
                                    $"and task id: {reqContent.TaskId}, request: {reqContent.Request}.");

                                // Default status
                                StreamingStatus resultStatus = StreamingStatus.Ready;
                                // Both stay empty unless the task starts; the reply then carries
                                // the provider-side value the client needs to join the relay.
                                string resultFileNameId = string.Empty, resultTicket = string.Empty;

                                // Declared outside the nested blocks so the Disposed handler below
                                // can capture them for cleanup.
                                WebSocketRelayConnector wsRelayConnector = null;
                                RelayProxyChannel relayProxyChannel = null;
                                StreamingProxyServerTask streamingTask = null;

                                if (File.Exists(reqContent.FileName))
                                {
                                    // Check streaming rights before processing
                                    if (RuleManager.Instance.CheckFMRightsByCusid(reqContent.FileName, FileManager.Utility.DefinedData.FileManagerRights.Get, requestCusid))
                                    {
                                        // A streaming task request must not reuse an existing task id
                                        if (reqContent.Request == 0 || !StreamingRelayProxyServerMgr.Instance.CheckTask(reqContent.TaskId))
                                        {
                                            // Obtains a provider-side value from Core and passes
                                            // it together with the value the client sent to
                                            // CreateRelayConnector; a null connector means no
                                            // relay socket exists and nothing has been registered
                                            // yet.
                                            WebSocketTicket ticket = await Core.Instance.GetWebSocketTicket();
                                            wsRelayConnector = await Core.Instance.CreateRelayConnector(ticket, reqContent.Ticket, 0, "StreamingRelay", "StreamingBind");
                                            if (wsRelayConnector != null)
                                            {
                                                relayProxyChannel = new RelayProxyChannel(wsRelayConnector);
                                                // Uses a 64 KB buffer for the relay channel, where
                                                // the P2P path uses 80 KB for UDT.
                                                streamingTask = new StreamingProxyServerTask(relayProxyChannel, 64 * 1024);

                                                LogDebug($"[{nameof(DoActionForResult)}] Add new relay proxy task.");
                                                // The task is added to the manager before the
                                                // Disposed handler is attached; addResult only
                                                // selects the branch below.
                                                bool addResult = StreamingRelayProxyServerMgr.Instance.AddTask(reqContent.TaskId, streamingTask);
                                                // When the task is disposed, this tears down the
                                                // channel and the connector and removes the task by
                                                // both id and instance. The empty catch keeps
                                                // cleanup errors from escaping the dispose path.
                                                streamingTask.Disposed += (s, e) =>
                                                {
                                                    try
                                                    {
                                                        relayProxyChannel?.Dispose();
                                                        // Skips Close when the connector's socket is already
                                                        // in the Closed state.
                                                        if (wsRelayConnector.State != System.Net.WebSockets.WebSocketState.Closed)
                                                            wsRelayConnector?.Close();
                                                        StreamingRelayProxyServerMgr.Instance.RemoveTask(reqContent.TaskId, streamingTask);
                                                        LogDebug($"[{nameof(DoActionForResult)}] Remove relay proxy task.");
                                                    }
                                                    catch
                                                    {
                                                    }
                                                };
                                                // Both branches start the task on
                                                // Core.Instance.StreamingServerPort and return the
                                                // provider-side value. Only the branch taken when
                                                // AddTask returned false also starts the server and
                                                // records a StreamingList entry.
                                                if (!addResult)
                                                {
                                                    if (Core.Instance.StartStreamingServer())
                                                    {
                                                        while (!Core.Instance.StreamingList.TryAdd(resultFileNameId = Guid.NewGuid().ToString(), reqContent.FileName)) ;
                                                        resultTicket = ticket.Ticket;
                                                        streamingTask.Start(Core.Instance.StreamingServerPort);
                                                    }
                                                    else
                                                    {
                                                        LogCritical($"[{nameof(DoActionForResult)}] Start Streaming Server failed.");
                                                        // Closes the task through the manager by its id,
                                                        // which disposes it and so runs the cleanup handler
                                                        // above.
                                                        StreamingRelayProxyServerMgr.Instance.Close(reqContent.TaskId, $"{nameof(DoActionForResult)}");
                                                        resultStatus = StreamingStatus.ServerFailed;
                                                    }
                                                }
                                                else
                                                {
                                                    resultTicket = ticket.Ticket;
                                                    streamingTask.Start(Core.Instance.StreamingServerPort);
                                                }
                                            }
                                            else
                                            {
                                                LogCritical($"[{nameof(DoActionForResult)}] Failed to create websocket relay connector.");
                                                resultStatus = StreamingStatus.ChannelFailed;
                                            }
                                            ticket = null;
                                        }
                                        else
                                        {
                                            LogCritical($"[{nameof(DoActionForResult)}] Request task id: {reqContent.TaskId} has already existed.");
                                            // A nonzero Request whose task id the manager already
                                            // knows is refused before any connector is created.
                                            resultStatus = StreamingStatus.ChannelFailed;
                                        }
                                    }
                                    else
                                    {
                                        LogCritical("[StartRelayStreaming] Access Denied.");
                                        resultStatus = StreamingStatus.NotAllowed;
                                    }
                                }
                                else
                                {
                                    LogCritical($"[{nameof(DoActionForResult)}] {reqContent.FileName} does not exist.");
                                    resultStatus = StreamingStatus.NotFound;
                                }

                                StartRelayStreamingResponse res = new StartRelayStreamingResponse()
                                {
                                    Result = (int)resultStatus,
                                    FileNameId = resultFileNameId,
                                    Ticket = resultTicket
                                };
                                return StreamingResponse.Pack(StreamingCommand.StartRelayStreaming, res);
                            }
                        case StreamingCommand.StartTcpStreaming:
                            {
                                LogCritical("Reqest to start tcp streaming.");

                                StartTcpStreamingRequest reqContent =
                                    request.Content as StartTcpStreamingRequest;
                                LogCritical($"[{nameof(DoActionForResult)}] Reqest to play: {reqContent.FileName}.");

                                // Default status
                                StreamingStatus resultStatus = StreamingStatus.Ready;
                                string resultFileNameId = string.Empty;
                                // Stays -1 unless the proxy server starts, so the client can tell
                                // that it has no port to connect to.
                                int resultPort = -1;

                                if (File.Exists(reqContent.FileName))
                                {
                                    // Check streaming rights before processing
                                    if (RuleManager.Instance.CheckFMRightsByCusid(reqContent.FileName, FileManager.Utility.DefinedData.FileManagerRights.Get, requestCusid))
                                    {
                                        // Both endpoints come from the signaling session of this
                                        // channel. The local one supplies the bind address: the
                                        // text before the first colon of its string form. The
                                        // client's local one is passed to the proxy as its peer,
                                        // and a missing one fails the request.
                                        IPEndPoint localEP = SignalingReceiverManager.Instance.GetLocalEndPoint(reqContent.ChannelId);
                                        IPEndPoint clientLocalEP = SignalingReceiverManager.Instance.GetClientLocalEndPoint(reqContent.ChannelId);

                                        if (localEP != null && clientLocalEP != null)
                                        {
                                            // Create proxy server
                                            StreamingTcpProxyServer proxyServer = new StreamingTcpProxyServer();

                                            // Add proxy server into task manager
                                            if (StreamingTcpProxyServerMgr.Instance.AddProxyServer(reqContent.TaskId, proxyServer))
                                            {
                                                // Start streaming server
                                                if (Core.Instance.StartStreamingServer())
                                                {
                                                    // Start proxy server
                                                    if (proxyServer.Start(IPAddress.Parse(localEP.ToString().Split(':')[0]), 0, reqContent.LinkName, clientLocalEP))
                                                    {
                                                        LogDebug($"[{nameof(DoActionForResult)}] Succeed to start proxy server.");
                                                        // The port the proxy actually listens on is returned
                                                        // to the client as Port.
                                                        resultPort = proxyServer.ListeningPort;
                                                        while (!Core.Instance.StreamingList.TryAdd(resultFileNameId = Guid.NewGuid().ToString(), reqContent.FileName)) ;
                                                    }
                                                    else
                                                    {
                                                        LogCritical($"[{nameof(DoActionForResult)}] Failed to start proxy server.");
                                                        // Removes the proxy server added just above, so the
                                                        // failed start does not stay counted in ServerCount.
                                                        StreamingTcpProxyServerMgr.Instance.CloseProxyServer(reqContent.TaskId, $"{nameof(DoActionForResult)}");
                                                        resultStatus = StreamingStatus.ChannelFailed;
                                                    }
                                                }
                                                else
                                                {
                                                    LogCritical($"[{nameof(DoActionForResult)}] Start Streaming Server failed.");
                                                    // Undoes the AddProxyServer call the same way when
                                                    // the shared streaming server cannot start.
                                                    StreamingTcpProxyServerMgr.Instance.CloseProxyServer(reqContent.TaskId, $"{nameof(DoActionForResult)}");
                                                    resultStatus = StreamingStatus.ServerFailed;
                                                }
                                            }
                                            else
                                            {
                                                // When the manager refuses the server, it is never
                                                // started and needs no cleanup.
                                                LogCritical($"[{nameof(DoActionForResult)}] Failed to add proxy server.");
                                                resultStatus = StreamingStatus.ChannelFailed;
                                            }
                                        }
                                        else
                                        {
                                            LogCritical($"[{nameof(DoActionForResult)}] Failed to get local endpoint.");
                                            resultStatus = StreamingStatus.ChannelFailed;
                                        }
                                    }
                                    else
                                    {
                                        LogCritical("[StartTcpStreaming] Access Denied.");
                                        resultStatus = StreamingStatus.NotAllowed;
                                    }
                                }
                                else
                                {
                                    LogCritical($"[{nameof(DoActionForResult)}] {reqContent.FileName} does not exist.");
                                    resultStatus = StreamingStatus.NotFound;
                                }

                                StartTcpStreamingResponse res = new StartTcpStreamingResponse()
                                {
                                    Result = (int)resultStatus,
                                    FileNameId = resultFileNameId,
                                    Port = resultPort
                                };

                                return StreamingResponse.Pack(StreamingCommand.StartTcpStreaming, res);
                            }
                        case StreamingCommand.StopStreaming:
                            {
                                LogCritical("[DoActionForResult] Reqest to stop streaming.");

                                StopStreamingRequest reqContent =
                                    request.Content as StopStreamingRequest;
                                // Stop always reports Ready, whether or not a matching task or
                                // list entry was found.
                                StreamingStatus resultStatus = StreamingStatus.Ready;

                                LogCritical($"[{nameof(DoActionForResult)}] Stop channel type: {reqContent.ChannelType}.");
                                // ChannelType is compared against the P2pTransTaskType values as
                                // ints. An unrecognised type closes no channel, but the
                                // StreamingList entry below is still removed.
                                switch (reqContent.ChannelType)
                                {
                                    case (int)P2pTransTaskType.Relay:
                                        StreamingRelayProxyServerMgr.Instance.Close(reqContent.TaskId, $"{nameof(DoActionForResult)}");
                                        break;
                                    case (int)P2pTransTaskType.Streaming:
                                        {
                                            // Looks up the P2P task by id; a missing task is
                                            // skipped quietly.
                                            P2pTransferTaskBase task = P2pTransferTaskManager.Instance.GetTask(reqContent.TaskId);
                                            if (task != null)
                                                ((StreamingProxyServerMgrTask)task).Close($"{nameof(DoActionForResult)}");
                                        }
                                        break;
                                    case (int)P2pTransTaskType.Socket:
                                        StreamingTcpProxyServerMgr.Instance.CloseProxyServer(reqContent.TaskId, $"{nameof(DoActionForResult)}");
                                        break;
                                }

                                string removeFileName = string.Empty;
                                // TryRemove just returns false for an unknown or empty FileNameId,
                                // so stopping twice is harmless.
                                if (Core.Instance.StreamingList.TryRemove(reqContent.FileNameId, out removeFileName))
                                    LogCritical($"[{nameof(DoActionForResult)}] Stop playing {removeFileName}.");

                                StopStreamingResponse res = new StopStreamingResponse()
                                {
                                    Result = (int)resultStatus
                                };

                                return StreamingResponse.Pack(StreamingCommand.StopStreaming, res);
                            }
                        // Unknown commands fall through to the null return below, which gives the
                        // caller an empty body.
                        default:
                            LogDebug($"[{nameof(DoActionForResult)}] Unknown request, do nothing.");
                            break;
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    // Any exception, including a null request content, is logged and turned into a
                    // null reply.
                    LogCritical($"{nameof(DoActionForResult)}() -> Error occurs.", ex);
                    return null;
                }
            });
        }

        /// <summary>
        /// Counts active sessions across the three channel managers; for example 2 P2P + 5 relay +
        /// 1 TCP gives 8, below the cap of 10 applied to start commands.
        /// </summary>
        private int GetReqCount()
        {
            int p2pTaskCount = P2pTransferTaskManager.Instance.GetStreamingTaskCount();
            int relayTaskCount = StreamingRelayProxyServerMgr.Instance.TaskCount;
            int tcpTaskCount = StreamingTcpProxyServerMgr.Instance.ServerCount;

            LogDebug($"[GetReqCount] p2p: {p2pTaskCount}, relay: {relayTaskCount}, tcp: {tcpTaskCount}.");

            return (p2pTaskCount + relayTaskCount + tcpTaskCount);
        }
    }
}
