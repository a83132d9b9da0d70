using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web.Http;
using System.Web.Http.SelfHost;
using System.Web.Http.SelfHost.Channels;
using Newtonsoft.Json.Linq;
using LumiSoft.Net.STUN.Client;
using ZACommandWrapper;
using ZACommandWrapper.Connectivity;
using Thinktecture.Relay.OnPremiseConnector;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.Xml.Schema;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Runtime.InteropServices;
using BRIVERIA.Galteno.Streaming;
using BRIVERIA.Galteno.Streaming.RPC;
using BRIVERIA.Galteno.Streaming.RPC.Message;
using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.Signaling;
using BRIVERIA.Galteno.Signaling.Security;
using BRIVERIA.Galteno.RemoteDesktop.Utility;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using BRIVERIA.Galteno.RuleManagement.Utility;
using System.Web.Http.ModelBinding;

namespace BRIVERIA.Galteno
{
    partial class Core : GaltenoLog
    {
        public async Task<string> BindingCommand(BindingCommandType bind_command, Guid uuid)
        {
            string strResult = string.Empty;
            try
            {
                if (_connector == null)
                {
                    LogCritical($"Connector is null. Don't have a connection!, Please login.");
                    return strResult;
                }
                BindingRequest cmd_obj = new BindingRequest();
                cmd_obj.Cus_id = _cusid;
                cmd_obj.Device_id = _DeviceUUID;
                cmd_obj.appType = (int)AppType.DESKTOP;
                cmd_obj.BindingReqType = bind_command;
                cmd_obj.Uuid = uuid;

                if(m_dbg_apptype_num >= 0)
                {
                    cmd_obj.appType = m_dbg_apptype_num;
                }
                byte[] cmdbuf = ZAJsonSerializer.ToJSONbin<BindingRequest>(cmd_obj);

                LogInfo("BindingRequest Command: " + cmd_obj.BindingReqType.ToString());

                _connector.ZASetCusid(_cusid);
                ProtocolResult result = await _connector.SendZACommand(ReqCommand.Binding, _cusid, "Server", cmdbuf).ConfigureAwait(false);
                if (result.ReturnCode == ProtocolErrorCode.NoError)
                {
                    LogInfo("BindingRequest Command response string = " + result.ResponseString);
                    BindingResponse ret_obj = ZAJsonSerializer.DeserializeJSonbin<BindingResponse>(result.DataContent);
                    LogCritical("BindingRequest Command response result = " + ret_obj.Result.ToString());
                    if (ret_obj.Result == BindingResponseType.Success)
                    {
                        _UUID = ret_obj.Uuid;
                        _BindingVerificationCode = ret_obj.VerificationCode;
                        LogInfo($"BindingRequest Command response UUID = {_UUID}");
                        LogInfo("BindingRequest Command response VerificationCode = " + _BindingVerificationCode);
                    }

                    strResult = ZAJsonSerializer.ToJSON<BindingResponse>(ret_obj);
                }
                else
                {
                    LogCritical("BindingRequest command failed");
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, "BindingCommand: Fatal exception occured!" );
            }
            return strResult;
        }

        public async Task<string> QueryBindingInformationCommand(string verification_code)
        {
            string strResult = string.Empty;
            try
            {
                if (_connector == null)
                {
                    LogCritical($"Connector is null. Don't have a connection!, Please login.");
                    return strResult;
                }
                QueryBindingInfoRequest cmd_obj = new QueryBindingInfoRequest();
                cmd_obj.Cus_id = _cusid;
                cmd_obj.Device_id = _DeviceUUID;
                cmd_obj.appType = (int)AppType.RDP;

                cmd_obj.VerificationCode = verification_code;
                if (m_dbg_apptype_num >= 0)
                {
                    cmd_obj.appType = m_dbg_apptype_num;
                }
                byte[] cmdbuf = ZAJsonSerializer.ToJSONbin<QueryBindingInfoRequest>(cmd_obj);

                _connector.ZASetCusid(_cusid);
                ProtocolResult result = await _connector.SendZACommand(ReqCommand.QueryBindInfo, _cusid, "Server", cmdbuf).ConfigureAwait(false);
                if (result.ReturnCode == ProtocolErrorCode.NoError)
                {
                    LogInfo("QueryBind Command response string = " + result.ResponseString);
                    QueryBindingInfoResponse ret_obj = ZAJsonSerializer.DeserializeJSonbin<QueryBindingInfoResponse>(result.DataContent);
                    LogCritical("QueryBind Command response result = " + ret_obj.Result.ToString());
                    strResult = ZAJsonSerializer.ToJSON<QueryBindingInfoResponse>(ret_obj);
                }
                else
                {
                    LogCritical("QueryBind command failed");
                }
            }
            catch (Exception ex)
            {
                LogFatal(ex, "QueryBind: Fatal exception occured!");
            }
            return strResult;
        }

        public async Task<string> MappingCommand(string uuid, int command)
        {
            string strResult = string.Empty;
            try
            {
                if (_connector == null)
                {
                    LogCritical($"Connector is null. Don't have a connection!, Please login.");
                    return strResult;
                }
                MapingRequest cmd_obj = new MapingRequest();
                cmd_obj.Cus_id = _cusid;
                cmd_obj.Device_id = _DeviceUUID;
                cmd_obj.appType = (int)AppType.RDP;
                cmd_obj.Uuid = uuid;
                cmd_obj.MappingReqType = (MappingCommandType)command;
                if (m_dbg_apptype_num >= 0)
                {
                    cmd_obj.appType = m_dbg_apptype_num;
                }
                byte[] cmdbuf = ZAJsonSerializer.ToJSONbin<MapingRequest>(cmd_obj);

                LogInfo("Mapping Command: " + cmd_obj.MappingReqType.ToString());

                _connector.ZASetCusid(_cusid);
                ProtocolResult result = await _connector.SendZACommand(ReqCommand.Mapping, _cusid, "Server", cmdbuf).ConfigureAwait(false);
                if (result.ReturnCode == ProtocolErrorCode.NoError)
                {
                    LogInfo("Mapping Command response string = " + result.ResponseString);
                    MapingResponse ret_obj = ZAJsonSerializer.DeserializeJSonbin<MapingResponse>(result.DataContent);
                    LogCritical("Mapping Command response result = " + ret_obj.Result.ToString());
                    strResult = ZAJsonSerializer.ToJSON<MapingResponse>(ret_obj);
                }
                else
                {
                    LogCritical("Mapping command failed");
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, "Mapping: Fatal exception occured!");
            }
            return strResult;
        }

        public void MappingNotification(string parameter)
        {
            try
            {
                LogCritical("Call MappingNotification");
                if (mappingRequestEvent != null)
                {
                    mappingRequestEvent(parameter, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, "MappingNotification: Fatal exception occured!");
            }
        }

        public void PairDeviceBindingNotification(string parameter, string cmd)
        {
            try
            {
                LogCritical("Call PairDeviceBindingNotification");
                if(!string.IsNullOrEmpty(parameter))
                {
                    try
                    {
                        JObject body = JObject.Parse(parameter);
                        body["id"] = cmd;
                        parameter = body.ToString();
                    }
                    catch(Exception ex)
                    {
                        LogCritical("Exception: " + ex.Message);
                    }
                }
                if (pairDeviceRequestEvent != null)
                {
                    pairDeviceRequestEvent(parameter, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, "PairDeviceBindingNotification: Fatal exception occured!");
            }
        }

        public int CheckAgentStatus()
        {
            int result = 0;
            try
            {
                int rdpRelayTcount = this.RdpRelayCount;
                int rdpP2pTcount = P2pTransferTaskManager.Instance.GetTaskCount((int)P2pTransTaskType.RDP);
                int rdpLocTcount = RdpTcpProxyServer.Instance.IsStopped ? 0 : 1;
                int streamRelayTcount = StreamingRelayProxyServerMgr.Instance.TaskCount;
                int streamP2pTcount = P2pTransferTaskManager.Instance.GetStreamingTaskCount();
                int streamLocTcount = StreamingTcpProxyServerMgr.Instance.ServerCount;
                int frRelayTcount = (_connector == null) ? 0 : GetRelayFileTaskCount();

                // Both upload & download tasks
                int frP2pTcount = P2pTransferTaskManager.Instance.GetTaskCount((int)P2pTransTaskType.FileUploading)
                    + P2pTransferTaskManager.Instance.GetTaskCount((int)P2pTransTaskType.FileDownloading);

                if (rdpRelayTcount > 0)
                {
                    result |= (int)AgentStatus.RdpRelay;
                }
                if (rdpP2pTcount > 0)
                {
                    result |= (int)AgentStatus.RdpP2p;
                }
                if (rdpLocTcount > 0)
                {
                    result |= (int)AgentStatus.RdpTcp;
                }
                if (streamRelayTcount > 0)
                {
                    result |= (int)AgentStatus.StreamingRelay;
                }
                if (streamP2pTcount > 0)
                {
                    result |= (int)AgentStatus.StreamingP2p;
                }
                if (streamLocTcount > 0)
                {
                    result |= (int)AgentStatus.StreamingTcp;
                }
                if (frRelayTcount > 0)
                {
                    result |= (int)AgentStatus.FileRelay;
                }
                if (frP2pTcount > 0)
                {
                    result |= (int)AgentStatus.FileP2p;
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, $"{nameof(CheckAgentStatus)}: exception occured");
            }

            LogCritical($"{nameof(CheckAgentStatus)}: {result}");
            return result;
        }

        public bool StopAgentStatus()
        {
            bool result = false;
            try
            {
                result = DisconnectDevice(string.Empty);
                result &= _connector == null || StopRelayFileTask();
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, $"{nameof(StopAgentStatus)}: exception occured");
            }

            LogCritical($"{nameof(StopAgentStatus)}: {result}");
            return result;
        }

        public void SetDefaultTransferDirectory(string dirPath)
        {
            _defaultTransferDir = dirPath;
        }

        internal string QrcodeSavedPath { get; private set; }

        public async Task<string> QrcodeGetTicketAsync(string savepath, string filename, int type )
        {
            try
            {
                if (_connector == null)
                {
                    LogCritical($"Connector is null. Don't have a connection!, Please login.");
                    return string.Empty;
                }
                _connector.ZASetCusid(_cusid);
                QrcodeSavedPath = savepath;
                QRAction action = (QRAction)type;
                byte[] reqbody = ZAJsonSerializer.ToJSONbin<QRCodeRequest>(new QRCodeRequest()
                {
                    LinkName = current_linkName,
                    SavedPath = savepath,
                    FileName = filename,
                    Type = action
                });
                ProtocolResult protocolResult = await _connector.SendZACommand(ReqCommand.QRCodeGetTicket, "ServerUUID", "Server", reqbody);
                if (protocolResult.ReturnCode == ProtocolErrorCode.NoError)
                {
                    LogInfo("QRcodeGetTicket Command retstring = " + protocolResult.ResponseString);
                    QRCodeResponse ret_obj =  ZAJsonSerializer.DeserializeJSonbin<QRCodeResponse>(protocolResult.DataContent);
                    return ZAJsonSerializer.ToJSON<QRCodeResponse>(ret_obj);
                }
                else
                {
                    LogCritical("QRcodeGetTicket SendZACommand failed");
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, "Fatal exception occured" );
                throw;
            }
        }

        #region File Management
        public Guid CreateTransferTask()
        {
            return new Guid(FileManager.Utility.FileTransfer.FileTransferManager.Instance.CreateTask());
        }

        public async Task<int> StartDownloadTask(Guid taskId, string filePath, string dirPath, IProgress<IProgressInfo> progress)
        {
            return await FileManager.Utility.FileTransfer.FileTransferManager.Instance.StartTask(taskId.ToString(), TransferTaskType.Download, filePath, dirPath,
                _connector, _targetDeviceInfo.LinkName, _signalingSender, progress);
        }
        public async Task<int> StartUploadTask(Guid taskId, string filePath, string dirPath, IProgress<IProgressInfo> progress)
        {
            return await FileManager.Utility.FileTransfer.FileTransferManager.Instance.StartTask(taskId.ToString(), TransferTaskType.Upload, filePath, dirPath,
                _connector, _targetDeviceInfo.LinkName, _signalingSender, progress);
        }

        public Guid CreateTransferThumbnailTask()
        {
            return new Guid(ThumbnailTransferManager.Instance.CreateTask());
        }
        public async Task<ThumbnailReturnAllInfo> StartDownloadThumbnailTask(Guid taskId, string[] filePaths, int dimension, IProgress<IProgressInfo> progress)
        {
            return await ThumbnailTransferManager.Instance.StartTask(taskId.ToString(), TransferTaskType.Thumbnail, filePaths,
                dimension, _connector, _targetDeviceInfo.LinkName, _signalingSender, progress);
        }

        public async Task<byte[]> FileManagerRequestAsync(byte[] request)
        {
            try
            {
                ProtocolResult protocolResult = await _connector.SendZACommand(ReqCommand.AgentRequest,
                    _targetDeviceInfo.DeviceIdentity.UserId, _targetDeviceInfo.DeviceIdentity.DeviceId, request).ConfigureAwait(false);

                if (protocolResult.ReturnCode != ProtocolErrorCode.NoError)
                {
                    throw new System.Web.HttpException(string.Format("The result of SendZACommand() is failed.[{0}]",
                        protocolResult.ReturnCode));
                }

                return protocolResult.DataContent;
            }
            catch (Exception ex)
            {
                LogFatal(ex, $"{nameof(FileManagerRequestAsync)}() -> Error occurs.");
            }

            return null;
        }

        public BRIVERIA.Galteno.FileManager.Utility.DefinedData.FileManagerRules FileManagerGetRulesByCusid(string cusid)
        {
            
            return BRIVERIA.Galteno.RuleManagement.Utility.RuleManager.Instance.GetFMRulesByCusid(cusid);
        }
        public int FileManagerAddOrUpdateRuleByCusid(string path, int rights, bool applyToSubdir, string cusid)
        {
            return BRIVERIA.Galteno.RuleManagement.Utility.RuleManager.Instance.AddOrUpdateFMRuleByCusid(path, rights, applyToSubdir, cusid);
        }
        public int FileManagerRemoveRuleByCusid(string path, string cusid)
        {
            return BRIVERIA.Galteno.RuleManagement.Utility.RuleManager.Instance.RemoveFMRuleByCusid(path, cusid);
        }
        public int FileManagerResetRuleByCusid(string cusid)
        {
            return BRIVERIA.Galteno.RuleManagement.Utility.RuleManager.Instance.ResetFMRuleByCusid(cusid);
        }
        public BRIVERIA.Galteno.FileManager.Utility.DefinedData.FileManagerRules FileManagerGetStaticRules()
        {
            return BRIVERIA.Galteno.RuleManagement.Utility.RuleManager.Instance.StaticFMRules;
        }

        #endregion

        #region Remote Desktop
        void GetMicrosoftEmailIfIsMicrosoftWindowsUser(string targetSid, out string email)
        {
            email = string.Empty;
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default).OpenSubKey(@".DEFAULT\Software\Microsoft\IdentityCRL\StoredIdentities"))
                {
                    foreach (string subKey in hklm.GetSubKeyNames())
                    {
                        RegistryKey emailSubKey = hklm.OpenSubKey(subKey);
                        foreach (string sid in emailSubKey.GetSubKeyNames())
                        {
                            if (string.Compare(targetSid, sid, StringComparison.OrdinalIgnoreCase) == 0 &&
                                string.Compare(emailSubKey.OpenSubKey(sid).GetValue("AccountType").ToString(), "LocalConnected", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                email = subKey;
                                LogCritical($"Current windows user is created with Microsoft account");
                            }
                        }
                    }
                    hklm.Flush();
                    hklm.Close();
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, $"{nameof(GetMicrosoftEmailIfIsMicrosoftWindowsUser)}: Error occurs.");
            }
        }

        public bool RdpCheckSupport()
        {
            return RdpSettingHelper.IsSupported();
        }
        public async Task<bool> RdpEnable(bool enable)
        {
            return await RdpSettingHelper.EnableRdpConnection(enable);
        }
        public bool RdpCheckLoginAllowed()
        {
            return RdpSettingHelper.QueryRdpSetting() && RdpSettingHelper.UserHasPassword();
        }
        public bool RdpCheckNoPasswordAllowed()
        {
            return RdpSettingHelper.AllowNoPasswordRDP();
        }
        public async Task<bool> UpdateRdpCapability()
        {
            bool loginAllowedUpdated = false, noPasswordAllowedUpdated = false;
            if (((_ClientCapabilities & ClientCapability.RDP_SUPPORT_LOGIN_ALLOWED) != 0) != RdpCheckLoginAllowed())
            {
                loginAllowedUpdated = await UpdateCapability(ClientCapability.RDP_SUPPORT_LOGIN_ALLOWED);
            }

            if (((_ClientCapabilities & ClientCapability.RDP_SUPPORT_NO_PASSWORD_ALLOWED) != 0) != RdpCheckNoPasswordAllowed())
            {
                noPasswordAllowedUpdated = await UpdateCapability(ClientCapability.RDP_SUPPORT_NO_PASSWORD_ALLOWED);
            }

            return loginAllowedUpdated && noPasswordAllowedUpdated;
        }
        #endregion

        #region RDP-P2P
        internal bool Verification(Udt.Socket agentConnector, string taskId, byte[] symBlob)
        {
            try
            {
                using (new Timer(_ =>
                {
                    if (agentConnector != null)
                    {
                        agentConnector.LingerState = new LingerOption(false, 0);
                        agentConnector.Close();
                    }
                }, null, TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(-1)))// 10 seconds for verification
                {
                    LogDebug($"{nameof(Verification)}() --> Send token, task ID [{taskId}].");

                    byte[] s1 = Encoding.UTF8.GetBytes(SignalingSecurity.ConvertToUNSecureString(_signalingSender.Token));
                    byte[] s2 = Encoding.UTF8.GetBytes(taskId);
                    byte[] s = Enumerable.Concat(s1, s2).ToArray();

                    byte[] sec = Encoding.UTF8.GetBytes(SignalingSecurity.ConvertToUNSecureString(_signalingSender.SecretKey));
                    agentConnector.Send(P2pTransSecurityHelper.Encrypt(sec, s, s.Length));

                    byte[] r = new byte[48];
                    int rSize = agentConnector.Receive(r, 0, r.Length);

                    byte[] rd = P2pTransSecurityHelper.Decrypt(symBlob, r, rSize);
                    string ack = Encoding.UTF8.GetString(rd);
                    LogDebug($"{nameof(Verification)}() --> Receive ACK [{ack}].");
                    if (ack != taskId)
                    {
                        throw new InvalidOperationException($"Session ID [{taskId}] is not match with ACK [{ack}].");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogError($"{nameof(Verification)}() --> Failed to verify P2P RDP connection. Exception", ex);
                return false;
            }
        }

        #endregion

        #region Streaming
        public async Task PlayStreaming(string fileName)
        {
            LogCritical($"[{nameof(PlayStreaming)}] FileName: {fileName}");
            try
            {
                if (_signalingSender == null || _signalingSender.IsConnected == false)
                {
                    LogCritical($"[{nameof(PlayStreaming)}] P2P connection has not created. Using relay channel");
                    await PlayStreamingByRelay(fileName);
                }
                else if (_signalingSender.IsLocalPunched == true)
                {
                    LogCritical($"[{nameof(PlayStreaming)}] Using local tcp channel");
                    await PlayStreamingByTcp(fileName);
                }
                else
                {
                    LogCritical($"[{nameof(PlayStreaming)}] Using p2p channel");
                    await PlayStreamingByUdt(fileName);
                }
            }
            catch (Exception ex)
            {
                LogCritical($"[{nameof(PlayStreaming)}] Exception occurs.", ex);
            }
        }

        internal async Task<UdtProxyChannel> CreateUdtProxyChannel(string taskId, byte[] blob)
        {
            Udt.Socket udtSocket = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
            udtSocket.Bind(_signalingSender.Socket);
            await Task.Run(() => udtSocket.Connect(_signalingSender.ServerEndPoint));

            LogDebug($"[{nameof(CreateUdtProxyChannel)}] Udt socket is connected with server.");

            if (!Verification(udtSocket, taskId, blob))
            {
                throw new InvalidOperationException($"[{nameof(CreateUdtProxyChannel)}] Verification is failed.");
            }
            return new UdtProxyChannel(udtSocket, blob, 80 * 1024);

        }

        async Task<Tuple<WebSocketRelayConnector, string>> CreateWebSocketRelayConnector(string taskId, string fileName, int request)
        {
            WebSocketTicket wsTicket = await GetWebSocketTicket();

            StartRelayStreamingRequest reqData = new StartRelayStreamingRequest
            {
                TaskId = taskId,
                Ticket = wsTicket.Ticket,
                FileName = fileName,
                Request = request,
            };

            ProtocolResult protocol = await _connector.SendZACommand(ReqCommand.Streaming,
                _targetDeviceInfo.DeviceIdentity.UserId, _targetDeviceInfo.DeviceIdentity.DeviceId,
                StreamingRequest.Pack<StartRelayStreamingRequest>(reqData, _cusid, _DeviceUUID), "resvered", "resvered").ConfigureAwait(false);

            if (protocol.ReturnCode != ProtocolErrorCode.NoError)
            {
                throw new Exception($"[{nameof(CreateWebSocketRelayConnector)}] The result of SendZACommand() is failed.");
            }

            var connResp = StreamingResponse.Unpack(protocol.DataContent).Content as StartRelayStreamingResponse;
            if (connResp.Result == 0)
            {
                LogDebug($"[{nameof(CreateWebSocketRelayConnector)}] Try to create WebSocketRelayConnector.");
                WebSocketRelayConnector connector = await CreateRelayConnector(wsTicket, connResp.Ticket,
                    (int)StreamingChannelType.Relay, "StreamingRelay", "StreamingBind");
                if (connector == null)
                {
                    throw new Exception($"[{nameof(CreateWebSocketRelayConnector)}] Failed to create websocket relay connector.");
                }
                return new Tuple<WebSocketRelayConnector, string>(connector, connResp.FileNameId);
            }
            else
            {
                throw new Exception($"[{nameof(CreateWebSocketRelayConnector)}] Get ZA command result error: {connResp.Result}.");
            }
        }

        async Task PlayStreamingByTcp(string fileName)
        {
            if (null == _localStreamingServer)
            {
                string extension = Path.GetExtension(fileName);
                if (extension.Equals(".mp4") == false)
                {
                    // AP just support .mp4 for now
                    return;
                }
                
                string taskId = Guid.NewGuid().ToString();
                StartTcpStreamingRequest reqData = new StartTcpStreamingRequest
                {
                    ChannelId = _signalingSender.ID,
                    TaskId = taskId,
                    FileName = fileName,
                    LinkName = current_linkName,
                };

                try
                {
                    ProtocolResult protocolResult = await _connector.SendZACommand(ReqCommand.Streaming, 
                        _targetDeviceInfo.DeviceIdentity.UserId, _targetDeviceInfo.DeviceIdentity.DeviceId,
                        StreamingRequest.Pack<StartTcpStreamingRequest>(reqData, _cusid, _DeviceUUID), "resvered", "resvered").ConfigureAwait(false);
                    if (protocolResult.ReturnCode != ProtocolErrorCode.NoError)
                    {
                        throw new Exception($"[{nameof(PlayStreamingByTcp)}] The result of SendZACommand() is failed.");
                    }
                    var streamingResult = StreamingResponse.Unpack(protocolResult.DataContent).Content as StartTcpStreamingResponse;
                    if (streamingResult.Result == 0)
                    {
                        string ip = _signalingSender.ServerLocalEndPoint.ToString().Split(':')[0];
                        PlayVideo(ip + ":" + streamingResult.Port, streamingResult.FileNameId, taskId, 3);
                    }
                    else
                    {
                        LogCritical($"[{nameof(PlayStreamingByTcp)}] Get ZA command result error: {streamingResult.Result}.");
                    }
                }
                catch (Exception ex)
                {
                    LogCritical($"[{nameof(PlayStreamingByTcp)}] Exception: " + ex.ToString());
                }
            }
        }

        void PlayVideo(int localPort, string fileNameId, string taskId, int channelType)
        {
            string output = string.Format(
                "<!DOCTYPE html>                                                                                                        " +
                "\r\n<html>                                                                                                                 " +
                "\r\n<body>                                                                                                                 " +
                "\r\n<h1>Video Streaming</h1>                                                                                               " +
                "\r\n<video width=\"1280\" controls preload=\"auto\">                                                                       " +
                "\r\n<source src=\"https://localhost:{0}/Streaming/Play/{1}\" type=\"video/mp4\" />                                          " +
                "\r\n</video>                                                                                                               " +
                "\r\n</body>                                                                                                                " +
                "\r\n</html>", localPort, fileNameId);

            File.WriteAllText(Path.GetTempPath() + "Player.html", output);

            Process p = new Process();
            p.StartInfo.FileName = "chrome";
            p.StartInfo.Arguments =
                $"--ignore-certificate-errors --user-data-dir=\"" + Path.Combine(Path.GetTempPath(), "Video") + "\" "
                + Path.GetTempPath() + "Player.html";
            p.EnableRaisingEvents = true;
            p.Exited += new EventHandler(async (s, e) =>
            {
                LogDebug($"[{nameof(PlayVideo)}] Video exited event fired");
                try
                {
                    _localStreamingServer?.Stop();
                    _localStreamingServer = null;

                    for (int i = _streamingReqs.Count - 1; i >= 0; i--)
                    {
                        _streamingReqs[i].ActiveClose("PlayVideo");
                    }
                    _streamingReqs.Clear();

                    StopStreamingRequest reqData = new StopStreamingRequest
                    {
                        TaskId = taskId,
                        FileNameId = fileNameId,
                        ChannelType = channelType,
                    };

                    await _connector.SendZACommand(ReqCommand.Streaming,
                        _targetDeviceInfo.DeviceIdentity.UserId, _targetDeviceInfo.DeviceIdentity.DeviceId,
                        StreamingRequest.Pack<StopStreamingRequest>(reqData, _cusid, _DeviceUUID), "resvered", "resvered").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogDebug($"[{nameof(PlayVideo)}] Video exited event exception occurs: " + ex.ToString());
                }
            });
            p.Start();
        }
        #endregion
    }
}
