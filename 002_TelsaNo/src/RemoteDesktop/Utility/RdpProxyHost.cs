/*
 * Serves the remote end of one IProxyChannel. Start launches ForwardToRdsTask, which receives RDP
 * bytes from the agent, opens a loopback connection to the local RDP service when none is live and
 * writes the bytes to it, together with ActivityCheckerTask, which watches the agent's UpdateAck
 * keepalives. Each new service connection starts a ForwardToProxyTask that pumps the reverse
 * direction back through the channel. ControlMessageHandler answers the agent's CloseConversation,
 * CloseProxy and LoginSuccess requests, records ACKs and completes this side's own pending
 * requests by sequence. The session state is recorded before the first service connection and
 * reactivated in Dispose, which also sends a traffic report when the channel is a UdtProxyChannel.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ZACommandWrapper.Connectivity;
using BRIVERIA.Galteno.Common;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    /// <summary>
    /// RDP proxy-host avatar run on remote side. It's instance with <see cref="RdpProxyAgent"/> must share one proxy.
    /// </summary>
    internal class RdpProxyHost : GaltenoLog, IDisposable
    {
        private IProxyChannel _proxy;
        /// <summary>
        /// Port of the local RDP service, set by Start (default 3389).
        /// </summary>
        private int _rdsPort;
        /// <summary>
        /// Current service connection; null until the first chunk arrives from the agent and again
        /// after CloseRdsConnector, after which the next chunk reconnects.
        /// </summary>
        private TcpClient _rds;
        /// <summary>
        /// Set when the session state is recorded before the first service connection; Dispose
        /// reactivates the session only when it is true.
        /// </summary>
        private bool _sessionHasRecorded = false;
        /// <summary>
        /// Time of the last UpdateAck from the agent; ActivityCheckerTask measures both timeouts
        /// from it.
        /// </summary>
        private long _lastAckRcvTicks;
        private int _rdsCloseTimeout;
        private int _proxyCloseTimeout;
        private object _stopLock;
        /// <summary>
        /// Starts true and is set false by Start; Dispose sets it back under _stopLock.
        /// </summary>
        private bool _isStopped;
        private int _msgSendTimeout;
        private object _cancelLock;
        /// <summary>
        /// Created by Start and cancelled and cleared by Dispose; here it only supplies the token
        /// for control-message waits.
        /// </summary>
        private CancellationTokenSource _cancelSource;
        /// <summary>
        /// Request counter, using the same modulo-255 sequence scheme as the agent.
        /// </summary>
        private uint _sqn;
        /// <summary>
        /// Created only for UdtProxyChannel channels, so every use is null-conditional.
        /// </summary>
        private TrafficUsageReport _trafficUsage;
        private Dictionary<uint, RdpProxyControl> _chControls = new Dictionary<uint, RdpProxyControl>();

        /// <summary>
        /// Notify if instance is disposed
        /// </summary>
        public event EventHandler Disposed;

        /// <summary>
        /// Return if proxy host is stopped
        /// </summary>
        public bool IsStopped
        {
            get
            {
                // Unlike the agent, the stopped state is a separate flag rather than the cancel
                // source.
                lock (_stopLock)
                    return _isStopped;
            }
        }

        /// <summary>
        /// Construct instance and start listening
        /// </summary>
        /// <param name="proxy"></param>
        public RdpProxyHost(IProxyChannel proxy)
        {
            _msgSendTimeout = 8; // timeout for confirming message is sended is 8 seconds.
            _rdsCloseTimeout = 12;  //timeout for closing RDS connection is 12 seconds.
            _proxyCloseTimeout = 30;    //timeout for closing Proxy connection is 30 seconds.
            _cancelLock = new object();
            _stopLock = new object();
            // Stopped until Start, so loops check as stopped before it runs.
            _isStopped = true;
            _sessionHasRecorded = false;
            _proxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
            // Control messages, including ACKs, are handled from construction on.
            _proxy.OnReceivedMessage += ControlMessageHandler;
        }

        /// <summary>
        /// Start RDP proxy
        /// </summary>
        public void Start(int rdpPort = 3389)
        {
            try
            {
                // Cleared before the tasks start so that their first IsStopped checks pass.
                _isStopped = false;
                _cancelSource = new CancellationTokenSource();
                _rdsPort = rdpPort;
                // Traffic accounting exists only for UDT channels, tagged with the peer link name
                // and the start time.
                if (_proxy is UdtProxyChannel)
                {
                    var peerLinkName = ((UdtProxyChannel)_proxy).PeerLinkName;
                    _trafficUsage = new TrafficUsageReport(peerLinkName, DateTime.UtcNow);
                }
                // Starts the keepalive clock now, giving the agent 12 s before the service
                // connection is closed and 30 s before disposal.
                _lastAckRcvTicks = DateTime.UtcNow.Ticks;
                Task.Run(ActivityCheckerTask);
                // No service connection yet: ForwardToRdsTask opens one when the first bytes
                // arrive.
                Task.Run(ForwardToRdsTask);
                LogCritical($"Start() -> RDP proxy-host is started.");
            }
            catch (Exception ex)
            {
                LogCritical($"Start() -> Failed to start RDP proxy-host. {ex}");
                Dispose();
            }
        }

        /// <summary>
        /// Stop RDP proxy forwarding to RDP service
        /// </summary>
        public void CloseRdsConnector()
        {
            try
            {
                // The null check makes repeated calls harmless; the next chunk from the agent
                // reopens the connection.
                if (_rds != null)
                {
                    _rds.Close();
                    _rds = null;
                    LogDebug($"CloseRdsConnector() -> Close connector with RDP service.");
                }
            }
            catch (Exception ex)
            {
                LogError($"CloseRdsConnector() -> Error occurs. {ex}");
            }
        }

        /// <summary>
        /// Dispose the instance
        /// </summary>
        public void Dispose()
        {
            try
            {
                lock (_cancelLock)
                {
                    // Only the first call passes: a null cancel source means Start never ran or
                    // Dispose already did, and returning here skips closing, reverting and
                    // reporting.
                    if (_cancelSource == null)
                        return;
                    _cancelSource.Cancel();
                    _cancelSource.Dispose();
                    _cancelSource = null;
                }
                lock (_stopLock)
                {
                    // A second guard on the stop flag; returning here also skips the rest of
                    // Dispose.
                    if (_isStopped)
                        return;
                    _isStopped = true;
                }
            }
            catch (Exception ex)
            {
                LogCritical($"Dispose() -> Error occurs. {ex}");
            }
            try
            {
                CloseRdsConnector();
            }
            catch (Exception ex)
            {
                LogCritical($"Dispose() -> Error occurs. {ex}");
            }
            finally
            {
                LogDebug("Dispose() -> Close RDP proxy-host.");
                // Disposed handlers run before the session is reactivated and the traffic report
                // is sent; their exceptions are swallowed.
                try { Disposed?.Invoke(this, null); } catch (Exception) { }
                GC.Collect();
            }
            #region Revert Session State
            try
            {
                // Usually already null after CloseRdsConnector above; it is closed here only if it
                // was set again in between.
                if (_rds != null)
                {
                    _rds.Close();
                    _rds = null;
                }
                // Reactivation is attempted only if ForwardToRdsTask recorded a state, which it
                // does before the first service connection.
                if (_sessionHasRecorded is true)
                {
                    // Revert default session state.
                    if (BRIVERIA.Galteno.Common.SessionRestoreManager.Instance.ReactivateCurrentSessionIfRequired())
                        LogInfo($"Dispose() -> Successfully reactive current session.");
                    else
                        LogWarning($"Dispose() -> Failed to reactive current session.");
                }
            }
            catch (Exception ex)
            {
                LogCritical($"Dispose() -> Error occurs. {ex}");
            }
            #endregion
            // Sends the totals gathered by the forwarding loops; skipped for non-UDT channels.
            _trafficUsage?.Report();
        }

        #region Private Method

        /// <summary>
        /// Forward data from proxy channel (which is connected with proxy-agent) to RDP service
        /// </summary>
        /// <returns></returns>
        private async Task ForwardToRdsTask()
        {
            try
            {
                var buff = new byte[8192];
                while (!IsStopped)
                {
                    var rcvBytes = await _proxy.ReceiveAsync(buff, 0, buff.Length);
                    // Bytes arriving from the agent are counted as ByteOut.
                    _trafficUsage?.IncreaseTotalByteOut(rcvBytes);
                    // Reconnects whenever there is no live connection: at start, after
                    // CloseRdsConnector (from the idle check or a CloseConversation request) or
                    // once the socket reports it is no longer connected.
                    if (_rds == null ||
                        _rds.Connected == false)
                    {
                        // Recorded only once per host, before the first connection.
                        if (_sessionHasRecorded == false)
                        {
                            // Record default session state after RDP is accepted.
                            BRIVERIA.Galteno.Common.SessionRestoreManager.Instance.RecordCurrentSessionState();
                            _sessionHasRecorded = true;
                        }
                        _rds = new TcpClient();
                        await _rds.ConnectAsync(IPAddress.Loopback, _rdsPort);
                        LogCritical($"ForwardToRdsTask() -> RDP proxy-host has connected with RDP service.");
                        // Each new connection starts its own reverse loop; not awaited.
                        Task.Run(ForwardToProxyTask);
                    }
                    // Write failures are only logged and the loop keeps receiving; the next chunk
                    // reconnects if the connection is gone.
                    try
                    {
                        await _rds?.GetStream().WriteAsync(buff, 0, rcvBytes);
                    }
                    catch (Exception ex)
                    {
                        LogWarning($"ForwardToRdsTask() -> Error occurs while writing data to RDP Service. {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in receiving or connecting end the loop and dispose the host.
                LogError($"ForwardToRdsTask() -> Stop RDP proxy-host since exception. {ex}");
                Dispose();
            }
        }

        /// <summary>
        /// Forward data from RDP service to proxy, which is connected with proxy-agent
        /// </summary>
        /// <returns></returns>
        private async Task ForwardToProxyTask()
        {
            try
            {
                var buff = new byte[8192];
                TcpClient rds;
                // _rds is re-read into a local every iteration, so a concurrent CloseRdsConnector
                // that sets it to null ends the loop at the next check.
                while ((rds = _rds) != null && !IsSocketClosed(rds.Client))
                {
                    // A read on a connection closed by CloseRdsConnector throws; the two exception
                    // types handled below cover that case.
                    var readBytes = await rds.GetStream().ReadAsync(buff, 0, buff.Length);
                    if (readBytes == 0)
                        continue;
                    await _proxy.SendAsync(buff, 0, readBytes);
                    // Bytes from the service are counted as ByteIn after they are sent.
                    _trafficUsage?.IncreaseTotalByteIn(readBytes);
                }
            }
            catch (Exception ex)
            {
                // A closed service connection makes the host ask the agent to close its RDP
                // client; other errors are only logged, and neither case disposes the host.
                if (ex is System.IO.IOException || ex is ObjectDisposedException)
                {
                    LogInfo($"ForwardToProxyTask() -> Stop forwarding task since connection is closed with RDP service.");
                    await CloseConversation();
                }
                else
                {
                    LogError($"ForwardToProxyTask() -> Stop forwarding task since exception. {ex}");
                }
            }
        }

        /// <summary>
        /// Check activity with RDP service
        /// </summary>
        /// <returns></returns>
        private async Task ActivityCheckerTask()
        {
            while (!IsStopped)
            {
                // Seconds since the last ACK; e.g. with the last ACK at 0 s, a check at 13 s
                // closes the service connection and a check at 31 s disposes the host.
                var diff = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - _lastAckRcvTicks).TotalSeconds;
                if (diff > _proxyCloseTimeout)
                {
                    LogDebug($"ActivityCheckerTask() -> Detect RDP proxy-host's closing timeout [{diff}] exceeds [{_proxyCloseTimeout}].");
                    Dispose();
                    break;
                }
                // CloseRdsConnector nulls _rds, so this fires once until new data from the agent
                // opens another connection.
                if (diff > _rdsCloseTimeout && _rds != null) //_rds != null avoid unnecessary invoke
                {
                    LogDebug($"ActivityCheckerTask() -> Detect RDP proxy-host's reconneting timeout [{diff}] exceeds [{_rdsCloseTimeout}].");
                    CloseRdsConnector();
                }
                // Checks once per second, so each action happens up to about a second after its
                // limit.
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Close RDP service connectivity on remote device
        /// </summary>
        /// <returns></returns>
        private async Task CloseConversation()
        {
            try
            {
                // Asks the agent to close its RDP client; the agent's handler closes it without
                // sending a request back, then replies Succeed.
                var result = await SendControlMessageAsync(RdpProxyCtrlCode.CloseConversation);
                if (result.Result == RdpProxyResultCode.Succeed)
                    LogDebug($"CloseConversation() -> Connection to RDP client program is closed on remote device.");
            }
            catch (Exception ex)
            {
                LogError($"CloseConversation() -> Error occurs. {ex}");
            }
        }

        /// <summary>
        /// Same scheme as the agent: the sequence is the counter modulo 255, the entry is
        /// registered before sending, and Result stays Error if no reply arrives within 8 s.
        /// </summary>
        private async Task<RdpProxyControl> SendControlMessageAsync(RdpProxyCtrlCode code, byte[] payload = null)
        {
            uint sqn;
            lock (_sqnLock)
                sqn = _sqn++ % Byte.MaxValue;
            var control = new RdpProxyControl();
            lock (_chControls)
                _chControls.Add(sqn, control);
            try
            {
                var reqMessage = new RdpProxyMessage()
                {
                    Type = RdpProxyMsgType.Request,
                    Code = (uint)code,
                    Sequence = sqn,
                };
                if (payload != null)
                    reqMessage.Payload = payload;

                var jsonStr = ZAJsonSerializer.ToJSON(reqMessage);
                await _proxy.SendMessageAsync(jsonStr);
                // After Dispose the cancel source is null, so waits use CancellationToken.None and
                // can run the full timeout.
                await control.WaitAsync(_msgSendTimeout * 1000, _cancelSource?.Token ?? CancellationToken.None);
            }
            catch (Exception ex)
            {
                LogError($"SendControlMessageAsync() -> Error occurs. {ex}");
                // Cancellation or a send failure drops the entry, so a late reply finds nothing to
                // complete.
                lock (_chControls)
                    _chControls.Remove(sqn);
            }
            return control;
        }
        /// <summary>
        /// Handling control message received from RDP host and proxy agent
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private async void ControlMessageHandler(string message)
        {
            try
            {
                var rcvMessage = ZAJsonSerializer.DeserializeJSon<RdpProxyMessage>(message);
                if (rcvMessage == null)
                    return;

                // A mismatched version is answered with Unsupported and not processed further.
                if (rcvMessage.Version != RdpProxyMessage.CurrentVersion)
                {
                    LogError("ControlMessageHandler() -> Version of RDP proxy message is mismatch.");
                    var rspMessage = new RdpProxyMessage()
                    {
                        Version = rcvMessage.Version,
                        Type = RdpProxyMsgType.Response,
                        Code = (uint)RdpProxyResultCode.Unsupported,
                        Sequence = rcvMessage.Sequence
                    };
                    await _proxy.SendMessageAsync(ZAJsonSerializer.ToJSON(rspMessage));
                    return;
                }

                switch (rcvMessage.Type)
                {
                    case RdpProxyMsgType.Request:
                        var result = false;
                        // Three request codes are accepted; any other code is answered with
                        // Failure.
                        if (rcvMessage.Code == (uint)RdpProxyCtrlCode.CloseConversation)
                        {
                            LogCritical("ControlMessageHandler() -> Get request to close connection to RDP service.");
                            CloseRdsConnector();
                            result = true;
                        }
                        else if (rcvMessage.Code == (uint)RdpProxyCtrlCode.CloseProxy)
                        {
                            LogCritical("ControlMessageHandler() -> Get request to close RDP proxy.");
                            // Disposes before replying, so the response goes out over the channel
                            // after teardown.
                            Dispose();
                            result = true;
                        }
                        else if (rcvMessage.Code == (uint)RdpProxyCtrlCode.LoginSuccess)
                        {
                            // LoginSuccess is only acknowledged; nothing else changes here.
                            LogCritical("ControlMessageHandler() -> Get notification of login successful by user.");
                            result = true;
                        }
                        var rspMessage = new RdpProxyMessage()
                        {
                            Type = RdpProxyMsgType.Response,
                            Code = (uint)(result ? RdpProxyResultCode.Succeed : RdpProxyResultCode.Failure),
                            Sequence = rcvMessage.Sequence
                        };
                        await _proxy.SendMessageAsync(ZAJsonSerializer.ToJSON(rspMessage));
                        break;
                    // ACKs carry no sequence and get no reply; they only refresh the keepalive
                    // clock.
                    case RdpProxyMsgType.UpdateAck:
                        _lastAckRcvTicks = DateTime.UtcNow.Ticks;
                        break;
                    case RdpProxyMsgType.Response:
                        lock (_chControls)
                        {
                            // Sequence.Value throws if a response lacks one, which the catch logs;
                            // responses with unknown sequences are ignored.
                            if (_chControls.TryGetValue(rcvMessage.Sequence.Value, out var control))
                            {
                                _chControls.Remove(rcvMessage.Sequence.Value);
                                // Removing before completing means each pending entry is completed
                                // at most once.
                                control.Complete((RdpProxyResultCode)rcvMessage.Code.Value);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LogError($"ControlMessageHandler() -> Error occurs. {ex}");
            }
        }

        /// <summary>
        /// Guards _sqn across concurrent senders.
        /// </summary>
        private object _sqnLock = new object();

        private bool IsSocketClosed(Socket socket)
        {
            // A readable socket with zero bytes available means the peer closed or reset the
            // connection.
            return socket.Poll(0, SelectMode.SelectRead) && (socket.Available == 0);
        }

        #endregion
    }
}
