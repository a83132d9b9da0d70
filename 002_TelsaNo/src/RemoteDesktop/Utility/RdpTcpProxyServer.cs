using BRIVERIA.Galteno.Common;
using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.Signaling;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    internal class RdpTcpProxyServer : GaltenoLog
    {
        #region Singleton instance
        private static readonly Lazy<RdpTcpProxyServer> _lazyInstance = new Lazy<RdpTcpProxyServer>(() => new RdpTcpProxyServer());

        public static RdpTcpProxyServer Instance
        {
            get
            {
                return _lazyInstance.Value;
            }
        }
        #endregion

        public bool IsStopped { get; private set; } = true;
        public int ListeningPort
        {
            get
            {
                return _listenPort;
            }
        }

        #region Private property
        private int _closeTimeout = 30 * 1000; // 30.sec.
        private readonly object _cancelLock = new object();
        private readonly object _addressChangedLock = new object();

        private TcpListener _rdcListener;
        private IPAddress _listenAddr;
        private int _listenPort;

        private TcpClient _rdc;
        private int _rdpPort;
        private ManualResetEventSlim _activityCheckEvent;

        private bool _sessionHasRecorded;
        private SessionRestoreManager _sessionRestore;
        private TrafficUsageReport _trafficUsage;

        private CancellationTokenSource _activityCheckerCTS;
        #endregion

        #region Public function
        public RdpTcpProxyServer()
        {
            NetworkChange.NetworkAddressChanged += NetworkAddressChangedCallback;
            _sessionRestore = new SessionRestoreManager();
        }

        public bool Start(IPAddress listenAddr, int listenPort, string clientLinkName, int rdpPort = 3389)
        {
            try
            {
                _rdcListener = new TcpListener(listenAddr, listenPort);
                _rdcListener.Start(1);

                _listenAddr = listenAddr;
                _listenPort = ((IPEndPoint)_rdcListener.LocalEndpoint).Port;
                _rdpPort = rdpPort;

                _trafficUsage = new TrafficUsageReport(clientLinkName, DateTime.UtcNow);
                LogCritical($"[Start] Start rdp tcp proxy server: {_listenAddr}:{_listenPort}");
                IsStopped = false;
                Task.Run(() => RdcAcceptHandlerTask());
                return true;
            }
            catch (Exception e)
            {
                LogCritical($"[Start] Exception: {e}");
                Close();
                return false;
            }
        }
        public void SetActivityCheck()
        {
            _activityCheckEvent?.Set();
        }
        public void ActiveClose([System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            LogDebug($"[ActiveClose] Member ({memberName}) calls this function");
            Close();
        }
        #endregion

        #region Private function
        private void Close([System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            lock (_cancelLock)
            {
                if (!IsStopped)
                {
                    LogDebug($"[Close] Member ({memberName}) calls this function");
                    IsStopped = true;
                    _activityCheckerCTS?.Cancel();
                    try
                    {
                        if (_rdcListener != null)
                        {
                            _rdcListener.Stop();
                            _rdcListener = null;
                        }
                        if (_rdc != null)
                        {
                            _rdc.Close();
                            _rdc = null;
                        }
                        if (_activityCheckEvent != null)
                        {
                            _activityCheckEvent.Dispose();
                            _activityCheckEvent = null;
                        }
                        if (_activityCheckerCTS != null)
                        {
                            _activityCheckerCTS.Dispose();
                            _activityCheckerCTS = null;
                        }
                    }
                    catch (Exception e)
                    {
                        LogCritical($"[Close] Tcp exception: {e}");
                    }
                    if (_sessionHasRecorded)
                    {
                        _sessionHasRecorded = false;
                        Task.Run(() =>
                        {
                            try
                            {
                                LogDebug($"[Close] Reactive current session start");
                                if (_sessionRestore.ReactivateCurrentSessionIfRequired())
                                {
                                    LogCritical($"[Close] Successfully reactive current session.");
                                }
                                else
                                {
                                    LogCritical($"[Close] Failed to reactive current session.");
                                }
                            }
                            catch (Exception e)
                            {
                                LogCritical($"[Close] Session restore exception: {e}");
                            }
                        });
                    }
                    _trafficUsage?.Report();
                    _trafficUsage = null;
                }
            }
        }

        private async Task RdcAcceptHandlerTask()
        {
            try
            {
                int acceptedCount = 0;
                while (!IsStopped)
                {
                    _rdc = await _rdcListener.AcceptTcpClientAsync();
                    _rdcListener.Stop();
                    _rdcListener = null;
                    LogCritical($"[RdcAcceptHandlerTask] Accepted tcp connection: {_rdc.Client.RemoteEndPoint}, count: {++acceptedCount}");
                    if (!_sessionHasRecorded)
                    {
                        LogCritical($"[RdcAcceptHandlerTask] Record current session state start");
                        _sessionRestore.RecordCurrentSessionState();
                        _sessionHasRecorded = true;
                        LogDebug($"[RdcAcceptHandlerTask] Record current session state end");
                    }
                    LogDebug($"[RdcAcceptHandlerTask] Start ActivityCheckerTask");
                    Task.Run(() => ActivityCheckerTask());
                    await ForwardProc();
                    lock (_cancelLock)
                    {
                        if (IsStopped) break;
                        _rdcListener = new TcpListener(_listenAddr, _listenPort);
                        _rdcListener.Start(1);
                    }
                }
            }
            catch (Exception e)
            {
                LogCritical($"[RdcAcceptHandlerTask] Exception: {e}");
                Close();
            }
        }

        private async Task ForwardProc()
        {
            try
            {
                /// Forward between rdp client and rdp server.
                /// Copy stream from client to server, and server to client
                var forwardCancelEvent = new ManualResetEventSlim(false);

                TcpClient rds = new TcpClient();
                await rds.ConnectAsync(IPAddress.Loopback, _rdpPort);

                NetworkStream rdcStream = _rdc.GetStream(), rdsStream = rds.GetStream();

                /// Forward to rdp server task
                Task.Run(() =>
                {
                    try
                    {
                        int count = 0;
                        byte[] buff = new byte[8192];
                        while (true)
                        {
                            if ((count = rdcStream.Read(buff, 0, buff.Length)) != 0)
                            {
                                _trafficUsage?.IncreaseTotalByteOut(count);
                                rdsStream.Write(buff, 0, count);
                            }
                            else if (IsTcpConnectionClosed(_rdc)) break;
                        }
                        LogCritical($"[ForwardProc] Tcp connection: {_rdc.Client.RemoteEndPoint} is closed, set forwardCancel event");
                        forwardCancelEvent?.Set();
                    }
                    catch (Exception e)
                    {
                        LogCritical($"[ForwardProc] Forward to server task exception, set forwardCancel event. : {e}");
                        forwardCancelEvent?.Set();
                    }
                });

                /// Forward to rdp client task
                Task.Run(() =>
                {
                    try
                    {
                        int count = 0;
                        byte[] buff = new byte[8192];
                        while (true)
                        {
                            if ((count = rdsStream.Read(buff, 0, buff.Length)) != 0)
                            {
                                rdcStream.Write(buff, 0, count);
                                _trafficUsage?.IncreaseTotalByteIn(count);
                                _activityCheckEvent?.Set();
                            }
                            else break;
                        }
                        forwardCancelEvent?.Set();
                    }
                    catch (Exception e)
                    {
                        LogCritical($"[ForwardProc] Forward to client task exception, set forwardCancel event. : {e}");
                        forwardCancelEvent?.Set();
                    }
                });

                forwardCancelEvent.Wait();

                try
                {
                    forwardCancelEvent.Dispose();
                    rds.Close();
                    _rdc.Close();
                }
                catch { }
            }
            catch (Exception e)
            {
                LogDebug($"[ForwardProc] Exception: {e}");
                Close();
            }
        }

        private void ActivityCheckerTask()
        {
            try
            {
                if (_activityCheckEvent == null)
                {
                    _activityCheckEvent = new ManualResetEventSlim(false);
                    _activityCheckerCTS = new CancellationTokenSource();

                    while (!IsStopped)
                    {
                        if (_activityCheckEvent.Wait(_closeTimeout, _activityCheckerCTS.Token))
                        {
                            _activityCheckEvent.Reset();
                        }
                        else
                        {
                            LogCritical($"[ActivityCheckerTask] Detect rdp tcp proxy server timeout, close server");
                            Close();
                            break;
                        }
                    }
                }
                else
                {
                    _activityCheckEvent?.Set();
                }
            }
            catch (OperationCanceledException)
            {
                LogCritical($"[ActivityCheckerTask] ActivityCheckerTask is canceled");
                return;
            }
            catch (Exception e)
            {
                LogCritical($"[ActivityCheckerTask] Exception: {e}");
                _activityCheckEvent?.Dispose();
                _activityCheckEvent = null;
                if (!IsStopped)
                {
                    LogCritical($"[ActivityCheckerTask] Rdp tcp proxy server is not stopped, restart ActivityCheckerTask. : {e}");
                    Task.Run(() => ActivityCheckerTask());
                }
                else
                {
                    return;
                }
            }
        }

        private bool IsTcpConnectionClosed(TcpClient tcpClient)
        {
            var tcpInfo = IPGlobalProperties.GetIPGlobalProperties()
                                            .GetActiveTcpConnections()
                                            .SingleOrDefault(x => x.RemoteEndPoint.Equals(tcpClient.Client.RemoteEndPoint));
            if (tcpInfo != null)
            {
                LogDebug($"[IsTcpConnectionClosed] Tcp connection: {tcpClient.Client.RemoteEndPoint}, state: {tcpInfo.State}");
                if (tcpInfo.State == TcpState.CloseWait ||
                    tcpInfo.State == TcpState.Closed ||
                    tcpInfo.State == TcpState.Closing)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        private void NetworkAddressChangedCallback(object sender, EventArgs e)
        {
            lock (_addressChangedLock)
            {
                try
                {
                    if (!IsStopped)
                    {
                        LogDebug($"[NetworkAddressChangedCallback] Network address changed trigger");
                        if (!NetworkInformation.CheckAddress(_listenAddr))
                        {
                            LogCritical($"[NetworkAddressChangedCallback] Listen address: {_listenAddr} is not available, close server");
                            Close();
                        }
                    }
                    return;
                }
                catch (Exception ex)
                {
                    LogCritical($"[NetworkAddressChangedCallback] Exception: {ex}");
                    return;
                }
            }
        }
        #endregion
    }
}
