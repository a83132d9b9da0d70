using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Web.Http;
using System.Web.Http.SelfHost;

using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.Notification;
using BRIVERIA.Galteno.Signaling;
using BRIVERIA.Galteno.Binding;
using BRIVERIA.Galteno.RemoteDesktop.InProcService;

using Thinktecture.Relay.OnPremiseConnector;

using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using Newtonsoft.Json.Linq;
using System.Security;
using BRIVERIA.Galteno.Streaming;

namespace BRIVERIA.Galteno
{
    partial class Core : GaltenoLog
    {
        private Thinktecture.Relay.OnPremiseConnector.RelayServerConnector _connector;
        private Func<string, byte[], Task> _notificationInterface;
        public WebSocketRelayConnector WsRelayConnector { get; private set; } = new WebSocketRelayConnector();

        private string _caller = "Galteno";
        private List<string> _sharedDir = new List<string>();
        private TimeSpan requestTimeout = TimeSpan.FromSeconds(30);
        private TimeSpan accessTokenRefreshWindow = TimeSpan.FromMinutes(1);
        private int _connectionLimit = 10000;
        private object configuration;
        private string current_symbolic_name = "SymbolicNameTest";
        private string current_linkName = string.Empty;
        private string current_serverURL = Constants.zA_default_baseUrl.AbsoluteUri;
        public string current_stunserver { get; private set; } = "203.0.113.10";
        private string current_transferURL = string.Empty;
        private string _defaultTransferDir;
        private bool ignoreSslErrors = false;

        private SecureString current_linkHash;
        private SecureString current_verificationCode;
        private volatile string _paired_with_code = "none";
        private volatile bool _connected_state_internal;
        private volatile bool _ui_connected_state;

        // WoW is always enabled now
        public bool current_wow_s3_enable { get; private set; } = true;

        public int autoLogoutDuration { get; private set; } = -1;

        private ZACommandWrapper.Connectivity.DeviceInfo _targetDeviceInfo;
        // A timer for the peer EnableSenderExpired response
        private System.Timers.Timer _signalingSenderExpiredTimer;
        private double _signalingSenderExpiredInterval = TimeSpan.FromHours(24).TotalMilliseconds;
        private HttpSelfHostServer _streamingServer;

        // for calculating rdp relay count
        public int RdpRelayCount = 0;

        private TcpListener _localStreamingServer;

        private const int CHECK_AUTHORIZATION = 10004;

        // PInvoke Functions
        [DllImport("BriveriaLinkRemoteAgentInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr InitializeFunc();

        [DllImport("BriveriaLinkRemoteAgentInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 CloseRpcFunc(IntPtr ptr);

        [DllImport("BriveriaLinkRemoteAgentInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool RpcGaltenoAgentRequest(IntPtr ptr, int cmd, int len, IntPtr buf, ref uint result);

        [DllImport("BriveriaLinkRemoteAgentInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string ZaCmdFunc(int cmd, int target, [MarshalAs(UnmanagedType.BStr)] string request);

        static readonly Lazy<Core> LazyInstance = new Lazy<Core>(() => new Core());
        public static Core Instance
        {
            get
            {
                return LazyInstance.Value;
            }
        }

        // sleepmode debug
        public string m_sleepmode_dbg = String.Empty;

        // debug server url override
        private string m_dbg_server = String.Empty;

        // debug country code
        private string m_country_code_dbg = String.Empty;

        // MSFT IP2Country debug
        private string m_msft_country_code_dbg = String.Empty;

        // no za response debug
        public string m_no_zas_dbg { get; private set; } = String.Empty;

        // wow debug
        public string m_dbg_wow_resume { get; private set; } = "0";

        // apptype debug
        public string m_dbg_apptype { get; private set; } = "";
        public int m_dbg_apptype_num { get; private set; } = -1;

        private string _WowLogPath = KnownFolders.GetPath(KnownFolder.ProgramData) + "/BRIVERIA/BRIVERIA System Control Interface/LinktoMyBRIVERIA/wowcap.log";
        private string _DbgSettingPath = KnownFolders.GetPath(KnownFolder.ProgramData) + "/BRIVERIA/BRIVERIA System Control Interface/LinktoMyBRIVERIA/dbgsetting";
        public string paired_with_code { get { return this._paired_with_code; } private set { this._paired_with_code = value; } }
        public bool connected_state { get { return this._connected_state_internal; } private set { this._connected_state_internal = value; } }
        public bool ui_connected_state { get { return this._ui_connected_state; } set { this._ui_connected_state = value; } }
        public int za_cpp_target { get; private set; }

        private object update_region_lock = new object();
        // 保存當前語系
        private string currentRegionPath = KnownFolders.GetPath(KnownFolder.ProgramData) + "/BRIVERIA/BRIVERIA System Control Interface/LinktoMyBRIVERIA/current_region";

        // use big lock, For safety.
        private SemaphoreSlim _core_connector_sem = new SemaphoreSlim(1);
        private SemaphoreSlim _core_register_sem = new SemaphoreSlim(1);
        private SemaphoreSlim _core_login_sem = new SemaphoreSlim(1);
        private SemaphoreSlim _core_skip_on_close_login_task_sem = new SemaphoreSlim(1);
        public ConcurrentDictionary<string, string> StreamingList = new ConcurrentDictionary<string, string>();

        // certificate thumbprint of the streaming server
        private string _sslThumbprint = String.Empty;

        private List<StreamingProxyClientTask> _streamingReqs = new List<StreamingProxyClientTask>();

        private string _cusid = string.Empty;
        private string _email = string.Empty;
        private string _ticket = string.Empty;
        private string _wpk = string.Empty;
        private string _wns_uri = string.Empty;
        private string _DeviceUUID = string.Empty;
        private string _DeviceModel = string.Empty;
        private string _DeviceSSN = string.Empty;
        private string _OSVersion = string.Empty;

        // Props for UnRegister
        private string _DeviceName = string.Empty;
        private Guid _UUID = Guid.Empty;
        private string _BindingVerificationCode = string.Empty;

        // ZAS handle these props
        private string _CallerAppName = "ZA";
        private string _CurrentUiLanguage = "en";
        private string _CurrentRegion = string.Empty;
        private string _CallerAgentVersion = "none";
        private string _CallerAppVersion = "none";
        private string _CallerServiceVersion = "none";
        private ZACommandWrapper.Connectivity.ClientCapability _ClientCapabilities = ZACommandWrapper.Connectivity.ClientCapability.Support;

        private Core()
        {
            ConfigureManager.Instance.Init(_caller);

            // Get device info
            _DeviceModel = GetModelName();
            _DeviceUUID = GetSSN_ID();
            _DeviceName = GetDeviceId();
            _OSVersion = GetOSVersion();

            // Print Galteno version
            string verstr = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

            LogCritical("Galteno.Core is working. [" + verstr + "]");

            // higher concurrency for parallel transfer
            ServicePointManager.DefaultConnectionLimit = _connectionLimit;
            _defaultTransferDir = KnownFolders.GetPath(KnownFolder.Downloads) + "/B9ECED6F.ASUSPCAssistant_82faccjer03dg!App/Sync/";
            _sharedDir.Clear();
            _sharedDir.Add(KnownFolders.GetPath(KnownFolder.Downloads));
            _sharedDir.Add(KnownFolders.GetPath(KnownFolder.Documents));
            _sharedDir.Add(KnownFolders.GetPath(KnownFolder.Music));
            _sharedDir.Add(KnownFolders.GetPath(KnownFolder.Desktop));
            _sharedDir.Add(KnownFolders.GetPath(KnownFolder.Pictures));
            _sharedDir.Add(KnownFolders.GetPath(KnownFolder.Videos));
            SignalingReceiverManager.Instance.Connected += (s, e) => { p2pReceiverConnected?.Invoke(s, e); };
            SignalingReceiverManager.Instance.Disconnected += (s, e) => 
            {
                StopP2pStreaming(); 
                p2pReceiverDisconnected?.Invoke(s, e); 
            };

            if (File.Exists(_DbgSettingPath))
            {
                LogDebug("Read dbgsetting...");
                string debugSetting = File.ReadAllText(_DbgSettingPath);
                try
                {
                    JObject jsonObj = JObject.Parse(debugSetting);

                    // Parse and assign dbg_server value
                    try
                    {
                        m_dbg_server = jsonObj.Property("dbg_server").Value.ToString();
                        current_serverURL = m_dbg_server;
                        LogDebug("dbg_server = " + m_dbg_server);
                    }
                    catch
                    {
                        LogDebug("no dbg_server");
                    }

                    // debug country code
                    try
                    {
                        m_country_code_dbg = jsonObj.Property("dbg_cc").Value.ToString();
                        LogDebug("dbg_cc = " + m_country_code_dbg);
                    }
                    catch
                    {
                        LogDebug("no dbg_cc.");
                    }

                    // MSFT IP2Country debug
                    try
                    {
                        m_msft_country_code_dbg = jsonObj.Property("dbg_msft_cc").Value.ToString();
                        LogDebug("dbg_msft_cc = " + m_msft_country_code_dbg);
                        if (m_msft_country_code_dbg == "on")
                        {
                            IP2CountryHelper.use_msft_geo_location = true;
                        }
                    }
                    catch
                    {
                        LogDebug("no dbg_msft_cc.");
                    }

                    // no za response debug
                    try
                    {
                        m_no_zas_dbg = jsonObj.Property("dbg_no_zas").Value.ToString();
                        LogDebug("dbg_no_zas = " + m_no_zas_dbg);
                    }
                    catch
                    {
                        LogDebug("no dbg_no_zas.");
                    }
                    
                    // wow.
                    try
                    {
                        m_dbg_wow_resume = jsonObj.Property("dbg_wow_resume").Value.ToString();
                        LogDebug("dbg_wow_resume = " + m_dbg_wow_resume);
                    }
                    catch
                    {
                        LogDebug("no dbg_wow_resume.");
                        m_dbg_wow_resume = "0";
                    }

                    // apptype debug
                    try
                    {
                        m_dbg_apptype = jsonObj.Property("dbg_apptype").Value.ToString();
                        LogDebug("dbg_apptype = " + m_dbg_apptype);
                    }
                    catch
                    {
                        LogDebug("no m_dbg_apptype.");
                        m_dbg_apptype = "";
                    }

                    // debug => num
                    if ( !String.IsNullOrEmpty(m_dbg_apptype))
                    {
                        try
                        {
                            m_dbg_apptype_num = Int32.Parse(m_dbg_apptype);
                        }
                        catch( Exception ex)
                        {
                            m_dbg_apptype_num = -1;
                            LogFatal(ex, "m_dbg_apptype parsed exception occured!");
                        }
                    }
                    
                    
                    LogCritical("dbgsetting is loaded.");

                }
                catch (Exception ex)
                {
                    LogCritical("dbgsetting parser failed!", ex);
                }
            }

            lock (update_region_lock)
            {
                _CurrentRegion = string.IsNullOrEmpty(m_country_code_dbg) ? IP2CountryHelper.Instance.GetCountry().Result : m_country_code_dbg;
                try
                {
                    if (!string.IsNullOrEmpty(_CurrentRegion))
                    {
                        File.WriteAllText(currentRegionPath, _CurrentRegion);
                    }
                    else if (File.Exists(currentRegionPath))
                    {
                        _CurrentRegion = File.ReadAllText(currentRegionPath);
                    }
                }
                catch (Exception ex)
                {
                    LogCritical("current_region", ex);
                }
            }
        }

        public bool StartStreamingServer()
        {
            if (_streamingServer == null)
            {
                try
                {
                    StreamingServerPort = FreeTcpPort();
                    var count = 0;
                    while (count < 3)
                    {
                        bool bound = SetSSLCertificateBinding(true, StreamingServerPort);
                        if (bound || count == 2)
                        {
                            var config = bound ? new ExtendedHttpSelfHostConfiguration("https://localhost:" + StreamingServerPort) : new HttpSelfHostConfiguration("http://localhost:" + StreamingServerPort);
                            config.Routes.MapHttpRoute("StreamingApi", "{controller}/{action}/{fileNameId}");
                            _streamingServer = new HttpSelfHostServer(config);
                            _streamingServer.OpenAsync().Wait();
                            LogCritical($"[{nameof(StartStreamingServer)}] Start Streaming Server: {StreamingServerPort}");
                            return true;
                        }
                        else
                        {
                            LogCritical($"[{nameof(StartStreamingServer)}] Start Streaming Server failed, retry to reinstall certificate, count: {++count}");
                            _sslThumbprint = null;
                        }
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    LogCritical($"[{nameof(StartStreamingServer)}] Start Streaming Server exception: " + ex.ToString());
                    _streamingServer = null;
                    return false;
                }
            }

            return true;
        }

        private void StopStreamingServer()
        {
            if (_streamingServer != null)
            {
                try
                {
                    P2pTransfer.P2pTransferTaskManager.Instance.RemoveStreamingTask();
                    StreamingRelayProxyServerMgr.Instance.CloseAll(nameof(StopStreamingServer));
                    StreamingTcpProxyServerMgr.Instance.CloseAllProxyServer(nameof(StopStreamingServer));
                    _streamingServer.CloseAsync().Wait();
                    _streamingServer = null;
                    SetSSLCertificateBinding(false, StreamingServerPort);
                }
                catch (Exception ex)
                {
                    LogCritical($"[{nameof(StopStreamingServer)}] Stop Streaming Server exception: " + ex.ToString());
                }
            }
        }

        private void StopP2pStreaming()
        {
            if (_streamingServer != null)
            {
                try
                {
                    LogDebug("[StopP2PStreaming] P2p disconnect");
                    P2pTransfer.P2pTransferTaskManager.Instance.RemoveStreamingTask();
                    StreamingTcpProxyServerMgr.Instance.CloseAllProxyServer(nameof(StopP2pStreaming));
                }
                catch (Exception ex)
                {
                    LogCritical($"[{nameof(StopP2pStreaming)}] Stop P2P Streaming channel exception: " + ex.ToString());
                }
            }
        }

        private int FreeTcpPort()
        {
            int port = 0;
            do
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
            } while (port >= 44300 && port <= 44399);

            return port;
        }

        private async Task<bool> InstallStreamingServerCertificate()
        {
            try
            {
                if (_connector == null)
                {
                    LogCritical($"[{nameof(InstallStreamingServerCertificate)}] Connector is null. Don't have a connection!, Please login.");
                    return false;
                }
                else if (string.IsNullOrEmpty(_sslThumbprint))
                {
                    var cmdResult = await _connector.SendZACommand(ZACommandWrapper.Connectivity.ReqCommand.DownloadCertificate, _cusid, "Server", null, "resvered", "resvered").ConfigureAwait(false);
                    if (cmdResult.ReturnCode == ZACommandWrapper.ProtocolErrorCode.NoError)
                    {
                        if (cmdResult.ResponseString.Equals("Success"))
                        {
                            var password = Encoding.UTF8.GetString(cmdResult.DataContent, 0, 8);
                            byte[] certificateData = new byte[cmdResult.DataContent.Length - 8];
                            Array.Copy(cmdResult.DataContent, 8, certificateData, 0, certificateData.Length);

                            var finalCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateData, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet); //保存私钥
                            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                            store.Open(OpenFlags.ReadWrite);
                            store.Add(finalCertificate);
                            store.Close();
                            _sslThumbprint = finalCertificate.Thumbprint;
                            return true;
                        }
                        else
                        {
                            LogCritical($"[{nameof(InstallStreamingServerCertificate)}] DownloadCertificate Internal Exception");
                        }
                    }
                    else
                    {
                        LogCritical($"[{nameof(InstallStreamingServerCertificate)}] DownloadCertificate command failed");
                    }
                    return false;
                }
                else
                {
                    LogCritical($"[{nameof(InstallStreamingServerCertificate)}] The ssl certificate has been installed");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogCritical($"[{nameof(InstallStreamingServerCertificate)}] Exception occurs: " + ex.ToString());
                return false;
            }
        }

        private bool SetSSLCertificateBinding(bool isAdd, int port)
        {
            try
            {
                using (var process = new Process())
                {
                    if (isAdd)
                    {
                        var count = 0;
                        while (string.IsNullOrEmpty(_sslThumbprint) && count < 3)
                        {
                            InstallStreamingServerCertificate().Wait();
                            LogCritical($"[{nameof(SetSSLCertificateBinding)}] SSL Thumbprint is empty, retry to install certificate, count: {++count}");
                        }
                        if (string.IsNullOrEmpty(_sslThumbprint))
                        {
                            LogCritical($"[{nameof(SetSSLCertificateBinding)}] Retry to install certificate failed");
                            return false;
                        }

                        // Add certificate to the URL
                        var argumentsFmt = "http add sslcert ipport=127.0.0.1:{0} certhash={1} appid={{{2}}}";

                        process.StartInfo.FileName = "netsh";
                        process.StartInfo.Arguments = string.Format(argumentsFmt, port, _sslThumbprint, Guid.NewGuid());
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.StartInfo.CreateNoWindow = true;
                        process.Start();
                        process.WaitForExit();
                        var result = process.StandardOutput.ReadToEnd();
                        if (process.ExitCode == 0)
                        {
                            return true;
                        }
                        else
                        {
                            LogCritical($"[{nameof(SetSSLCertificateBinding)}] Set SSLCertificate Binding failed: {result}, {process.ExitCode}");
                            if (CheckCertificateBinding(port))
                            {
                                LogCritical($"[{nameof(SetSSLCertificateBinding)}] Check Certificate Binding success");
                                return true;
                            }
                            return false;
                        }
                    }
                    else
                    {
                        // Unregister Streaming Server
                        var argumentsFmt = "http delete sslcert ipport=127.0.0.1:{0}";
                        process.StartInfo.FileName = "netsh";
                        process.StartInfo.Arguments = string.Format(argumentsFmt, port);
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.StartInfo.CreateNoWindow = true;
                        process.Start();
                        process.WaitForExit();
                        return process.ExitCode == 0 ? true : false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical($"[{nameof(SetSSLCertificateBinding)}] Set SSLCertificate Binding exception: {ex.ToString()}, {isAdd}");
                return false;
            }
        }

        private bool CheckCertificateBinding(int port)
        {
            try
            {
                using (var process = new Process())
                {
                    // Check certificate of the URL
                    string argumentsFmt = "http show sslcert ipport=127.0.0.1:{0}";

                    process.StartInfo.FileName = "netsh";
                    process.StartInfo.Arguments = string.Format(argumentsFmt, port);
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    process.WaitForExit();
                    var result = process.StandardOutput.ReadToEnd();
                    if (process.ExitCode == 0)
                    {
                        var cmdResult = result.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                        var actualThumbprint = cmdResult[7].Split(':')[1].Trim();
                        if (actualThumbprint.Equals(_sslThumbprint, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }

                        LogCritical($"[{nameof(CheckCertificateBinding)}] Check SSLCertificate Binding failed: port:{port} is binding another certificate");
                        return false;
                    }
                    else
                    {
                        LogCritical($"[{nameof(CheckCertificateBinding)}] Check SSLCertificate Binding failed: {result}, {process.ExitCode}");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical($"[{nameof(CheckCertificateBinding)}] Check SSLCertificate Binding exception: " + ex.ToString());
                return false;
            }
        }

        private void SetupOnPremiseTarget(RelayServerConnector connector)
        {
            var handlers = new Dictionary<string, string>
            {
                { "Signaling", "BRIVERIA.Galteno.Signaling.SignalingProcHandler,TelsaNo" },
                { "download", "BRIVERIA.Galteno.FileManager.InprocService.FileTransferHandler,TelsaNo" },
                { "upload", "BRIVERIA.Galteno.FileManager.InprocService.FileTransferHandler,TelsaNo" },
                { "FileManager", "BRIVERIA.Galteno.FileManager.InProcService.FileManagerHandler,TelsaNo" },
                { "Rdp", "BRIVERIA.Galteno.RemoteDesktop.InProcService.RdpProxyHandler,TelsaNo" },
                { "Streaming", "BRIVERIA.Galteno.Streaming.StreamingProcHandler,TelsaNo" },
                { "MappingReq", "BRIVERIA.Galteno.MappingReq.MappingReqProcHandler,TelsaNo" },
                { "SendNotification", "BRIVERIA.Galteno.Notification.NotificationReqProcHandler,TelsaNo" },
                { "LoginV1_5", "BRIVERIA.Galteno.Binding.PairDeviceBindingProcHandler,TelsaNo" },
                { "PairNewDevice", "BRIVERIA.Galteno.Binding.PairDeviceBindingProcHandler,TelsaNo" }
            };

            foreach (var handler in handlers)
            {
                Type handlerType;
                var typeParts = handler.Value.Split(',');
                if (typeParts.Length == 2)
                {
                    handlerType = Assembly.Load(typeParts[1].Trim()).GetType(typeParts[0].Trim());
                }
                else
                {
                    handlerType = Type.GetType(typeParts[0].Trim());
                }

                if (handlerType == null)
                {
                    throw new ConfigurationErrorsException("Unknown handler type: " + handler.Value);
                }

                if (!typeof(IOnPremiseInProcHandler).IsAssignableFrom(handlerType))
                {
                    throw new ConfigurationErrorsException("The handler type " + handlerType.Name + " does not implement the interface \"IOnPremiseInProcHandler\".");
                }

                connector.RegisterOnPremiseTarget(handler.Key, handlerType);
            }
        }

        #region Propeties
        // Common support
        public PBK pk { get; private set; }
        // signaling supports
        public SignalingSender _signalingSender { get; private set; }
        #endregion
        #region Events
        public event EventHandler p2pSenderConnected;
        public event EventHandler p2pSenderDisconnected;
        public event EventHandler p2pReceiverConnected;
        public event EventHandler p2pReceiverDisconnected;
        public event EventHandler mappingRequestEvent;
        public event EventHandler pairDeviceRequestEvent;
        // multi-port
        public int StreamingServerPort { get; private set; }

        #endregion
        #region Common
        
        public void SetConfiguration(object config)
        {
            this.configuration = config;
        }
        public void SetNotificationInterface(Func<String, byte[], Task> func)
        {
            this._notificationInterface = func;
        }

        public async Task SendNotificationAsync(string eventId, byte[] content)
        {
            await this._notificationInterface?.Invoke(eventId, content);
        }

        public string LinkName
        {
            get { return this.current_linkName; }
        }

        public string Cusid
        {
            get { return this._cusid; }
        }

        public string DeviceID
        {
            get { return this._DeviceUUID; }
        }

        public string DefaultTransferDirectory
        {
            get { return this._defaultTransferDir; }
        }
        #endregion

        #region Connector control
        public bool isHubConnected { get; private set; } = false;
        public Task<bool> ReconnectAsync() { return RecoveryManager.Instance.ReconnectAsync(); }
        // live country code update.
        public void UpdateServerUrl(string url)
        {
            current_serverURL = url;
            current_transferURL = url;
        }
        #endregion

        #region Common command
        // CheckAuthorization
        public int CheckAuthorizationCommand(string cusid)
        {
            ZACommandWrapper.Connectivity.CheckAuthorizationResult result = ZACommandWrapper.Connectivity.CheckAuthorizationResult.Unknown;
            LogCritical("Current region: " + _CurrentRegion);
            if (string.IsNullOrEmpty(_CurrentRegion))
            {
                // This will break the program flow
                LogCritical("CheckAuthorizationCommand failed: Can't get current region!");
                result = ZACommandWrapper.Connectivity.CheckAuthorizationResult.InvalidStatus;
                return (int)result;
            }
            else if (_CurrentRegion == "CN" && string.IsNullOrEmpty(m_dbg_server))
            {
                current_serverURL = Constants.zA_CN_baseUrl.AbsoluteUri;
                current_stunserver = "203.0.113.20";
            }
            else if (string.IsNullOrEmpty(m_dbg_server))
            {
                current_serverURL = Constants.zA_default_baseUrl.AbsoluteUri;
                current_stunserver = "203.0.113.10";
            }
            else
            {
                current_serverURL = m_dbg_server;
                current_stunserver = "203.0.113.10";
            }

            _core_register_sem.Wait();
            _core_login_sem.Wait();

            try
            {
                string json_plaintext_format = "{{\"uuid\":\"{0}\", \"cusid\":\"{1}\", \"srvadr\":\"{2}\"}}";

                string check_auth_info = string.Format(
                    json_plaintext_format,
                    _DeviceUUID,
                    cusid,
                    current_serverURL);
                
                string registerResponseJson = Core.ZaCmdFunc(CHECK_AUTHORIZATION, za_cpp_target, check_auth_info);

                JObject jsonObj = null;
                string return_code = "-1";
                string http_code = "0";
                string http_reason = String.Empty;
                // check null
                if (registerResponseJson == null)
                {
                    registerResponseJson = String.Empty;
                }

                if (registerResponseJson != String.Empty)
                {
                    jsonObj = JObject.Parse(registerResponseJson);
                    return_code = jsonObj.Property("return_code").Value.ToString();
                    http_code = jsonObj.Property("http_status_code").Value.ToString();
                    http_reason = jsonObj.Property("http_status_reason").Value.ToString();

                    LogCritical("return_code=" + return_code +  ", reason=" + http_reason);
                }
                else
                {
                    LogDebug("za response is empty!");
                }
                if (return_code == "0" )
                {
                    string returnResult = jsonObj.Property("result").Value.ToString();
                    LogCritical("CheckAuthorization result = " + returnResult);
                    result = (ZACommandWrapper.Connectivity.CheckAuthorizationResult)(int.Parse(returnResult));
                }
                else
                {
                    LogCritical("CheckAuthorization zacmd failed! httpcode=" + http_code + ", httpreason=" + http_reason);
                    result = ZACommandWrapper.Connectivity.CheckAuthorizationResult.NotReady;
                }
            }
            finally
            {
                GC.Collect();

                _core_login_sem.Release();
                _core_register_sem.Release();
            }

            return (int)result;
        }

        public int RegisterCommand(string callername)
        {
            return RegisterCommand(_cusid, _email, _ticket, current_symbolic_name, callername);
        }
        #endregion
    }
}
