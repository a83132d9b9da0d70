/*
 * Bridges a local RDP client to a remote RdpProxyHost over one IProxyChannel. Start opens a
 * loopback listener and launches two loops. RdcAcceptHandlerTask accepts one client at a time and
 * pumps its bytes into the channel through ForwardToProxyTask, while ForwardToRdcTask writes
 * channel bytes back to the current client and sends throttled UpdateAck messages. Control
 * requests and responses travel as JSON over the same channel: SendControlMessageAsync tags each
 * request with a sequence number and parks an RdpProxyControl in _chControls until
 * ControlMessageHandler completes it. The cancel source behind IsStopped ends the loops, and
 * Dispose, reachable from several loops, tears down the listener, the client and the remote proxy
 * once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ZACommandWrapper.Connectivity;
namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    /// <summary>
    /// Proxy agent avatar, run on BriveriaLink and handle connectivity communication to proxy-host
    /// </summary>
    internal class RdpProxyAgent : GaltenoLog, IDisposable
    {
        /// <summary>
        /// Shared channel to the remote host; it carries raw RDP bytes through
        /// SendAsync/ReceiveAsync and JSON control messages through
        /// SendMessageAsync/OnReceivedMessage.
        /// </summary>
        private IProxyChannel _proxy;
        /// <summary>
        /// Port actually bound, read back in Start so that a requested port of 0 becomes the
        /// OS-chosen one; it is reused whenever the listener is recreated between clients.
        /// </summary>
        private int _listenPort;
        /// <summary>
        /// Null while a client is being served, because the accept loop stops and discards the
        /// listener after each accept.
        /// </summary>
        private TcpListener _rdcListener;
        /// <summary>
        /// Current RDP client; the accept loop sets it, both forwarding loops use it, and
        /// CloseRdcConnector nulls it.
        /// </summary>
        private TcpClient _rdc;

        private int _msgSendTimeout;
        private int _closeTimeout;
        /// <summary>
        /// Time of the last chunk received from the channel; ActivityCheckerTask compares it with
        /// _closeTimeout.
        /// </summary>
        private long _lastDataRcvTicks;
        /// <summary>
        /// Time of the last UpdateAck sent, used to send at most one ACK per second.
        /// </summary>
        private long _lastAckSentTicks;
        /// <summary>
        /// Guards _cancelSource so IsStopped and Dispose see one consistent value across tasks.
        /// </summary>
        private object _cancelLock;
        private CancellationTokenSource _cancelSource;
        /// <summary>
        /// Request counter; only its remainder modulo 255 is used as a sequence, taken under
        /// _sqnLock.
        /// </summary>
        private uint _sqn;
        /// <summary>
        /// Requests awaiting a response, keyed by sequence; locked on itself because
        /// ControlMessageHandler runs from the channel's OnReceivedMessage event.
        /// </summary>
        private Dictionary<uint, RdpProxyControl> _chControls = new Dictionary<uint, RdpProxyControl>();

        /// <summary>
        /// Notify if instance is disposed
        /// </summary>
        public event EventHandler Disposed;

        /// <summary>
        /// Return if proxy agent is stopped
        /// </summary>
        public bool IsStopped
        {
            get
            {
                lock (_cancelLock)
                {
                    // No cancel source means Start has not run or Dispose has already cleared it;
                    // both count as stopped.
                    if (_cancelSource == null)
                        return true;
                    else
                        return _cancelSource.IsCancellationRequested;
                }
            }
        }

        /// <summary>
        /// Return listening port for RDP client to connect
        /// </summary>
        public int ListeningPort { get => _listenPort; }

        public RdpProxyAgent(IProxyChannel proxy)
        {
            _closeTimeout = 30;  // 30 seconds timeout for recycling RDP proxy.
            _msgSendTimeout = 8; // 8 seconds timeout for confirming message is sended
            // Both timestamps start at construction, so the first idle and ACK intervals are
            // measured from here.
            _lastDataRcvTicks = _lastAckSentTicks = DateTime.UtcNow.Ticks;
            _cancelLock = new object();
            _proxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
            // Subscribing in the constructor means control messages are handled even before Start.
            _proxy.OnReceivedMessage += ControlMessageHandler;
        }

        /// <summary>
        /// Start forwarding data from RDS to port fo listening Client
        /// </summary>
        /// <returns>Succeed return <see cref="_listenPort"/>, otherwise return -1</returns>
        public int Start(int listenPort)
        {
            try
            {
                // Set cancel source
                _cancelSource = new CancellationTokenSource();

                // Initialize TCP Listener
                _rdcListener = new TcpListener(IPAddress.Loopback, listenPort);
                // Bound to loopback with a backlog of 1, so only local clients can connect and at
                // most one waits to be accepted.
                _rdcListener.Start(1);
                // With listenPort 0 the OS assigns a free port, e.g. Start(0) may return 50123,
                // which is the port the RDP client must use.
                _listenPort = ((IPEndPoint)_rdcListener.LocalEndpoint).Port;

                // Start forwarding task
                Task.Run(ForwardToRdcTask);

                // Start listening task
                Task.Run(RdcAcceptHandlerTask);
                LogDebug("Start() -> RDP proxy-agent is started.");
                return _listenPort;
            }
            catch (Exception ex)
            {
                LogCritical($"Start() -> Failed to start RDP proxy-agent. {ex}");
                // Dispose cancels the source created above and stops whatever listener exists
                // before -1 is returned.
                Dispose();
                return -1;
            }
        }

        /// <summary>
        /// Stop RDP proxy forwarding to RDP client
        /// </summary>
        public async Task CloseRdcConnector(bool closeRemote)
        {
            try
            {
                // A null client means nothing is connected or it was already closed, so repeated
                // calls do nothing.
                if (_rdc != null)
                {
                    _rdc.Close();
                    _rdc = null;
                    // Callers pass false when the host asked for the close, so no
                    // CloseConversation request is sent back to it.
                    if (closeRemote)
                        await CloseConversation();
                    LogDebug($"CloseRdcConnector() -> Close RDP connector.");
                }
            }
            catch (Exception ex)
            {
                LogError($"CloseRdcConnector() -> Error occurs. Exception {ex}");
            }
        }

        /// <summary>
        /// Dispose the instance
        /// </summary>
        public async void Dispose()
        {
            try
            {
                lock (_cancelLock)
                {
                    // Only the first call proceeds: it clears _cancelSource inside the lock, so
                    // later or concurrent calls return here. Being async void, Dispose returns to
                    // its caller at the first await below.
                    if (_cancelSource == null)
                        return;
                    _cancelSource.Cancel();
                    _cancelSource.Dispose();
                    _cancelSource = null;
                }
            }
            catch (Exception ex)
            {
                LogCritical($"Dispose() -> Error occurs. Exception {ex}");
            }
            try
            {
                // Stopping the listener makes a pending AcceptTcpClientAsync throw
                // ObjectDisposedException, which ends RdcAcceptHandlerTask.
                _rdcListener?.Stop();
                // Closes the client and asks the host to drop its RDS connection, then asks it to
                // close the whole proxy; with _cancelSource already null, each wait can run the
                // full 8-second timeout.
                await CloseRdcConnector(true);
                await CloseRemoteProxy();
            }
            catch (Exception ex)
            {
                LogCritical($"Dispose() -> Error occurs. Exception {ex}");
            }
            finally
            {
                LogDebug("Dispose() -> Close RDP proxy-agent.");
                // Exceptions from Disposed handlers are swallowed so they cannot interrupt
                // teardown.
                try { Disposed?.Invoke(this, null); } catch (Exception) { }
                GC.Collect();
            }
        }

        #region Private Method

        /// <summary>
        /// Accept RDP connection
        /// </summary>
        /// <returns></returns>
        private async Task RdcAcceptHandlerTask()
        {
            try
            {
                // Counts accepted clients; the session-start branch below runs only for every
                // second one.
                int time = 0;
                while (!IsStopped)
                {
                    // Only one client is served at a time: the listener is stopped right after
                    // accepting and recreated after ForwardToProxyTask returns.
                    _rdc = await _rdcListener.AcceptTcpClientAsync();
                    _rdcListener.Stop();
                    _rdcListener = null;
                    LogDebug($"RdcAcceptHandlerTask() -> Connected with remote desktop connection. [{time++}]");
                    // time is incremented in the log line above, so the first accept yields 1
                    // (skipped), the second 2 (runs), the third 3 (skipped), the fourth 4 (runs).
                    if (time % 2 == 0)
                    {
                        // Sends LoginSuccess, resets the idle clock so the checker does not
                        // measure from stale data, then starts an ActivityCheckerTask; each
                        // even-numbered accept starts another checker.
                        await StartRdsTimeout();
                        _lastDataRcvTicks = DateTime.UtcNow.Ticks;
                        Task.Run(ActivityCheckerTask);
                    }

                    // Returns only when this client's forwarding ends; the same port is then bound
                    // again for the next client.
                    await ForwardToProxyTask();
                    _rdcListener = new TcpListener(IPAddress.Loopback, _listenPort);
                    _rdcListener.Start(1);
                }
            }
            catch (Exception ex)
            {
                if (ex is ObjectDisposedException)
                    LogInfo("RdcAcceptHandlerTask() -> Stop RDP proxy-agent since proxy listener is closed.");
                else
                    LogError($"RdcAcceptHandlerTask() -> Stop RDP proxy-agent since error occurs while accepting RDP connection. {ex}");
            }
            // Any exit from the loop, including a stopped listener, disposes the whole agent.
            Dispose();
        }

        /// <summary>
        /// Forward data to proxy-host then to RDP service
        /// </summary>
        /// <returns></returns>
        private async Task ForwardToProxyTask()
        {
            try
            {
                // 8 KB chunks; each read is forwarded as-is, without framing.
                var buffer = new byte[8192];
                // Checked before each read, so a client that closed or reset ends the loop instead
                // of starting another ReadAsync.
                while (!IsSocketClosed(_rdc.Client))
                {
                    var readBytes = await _rdc.GetStream().ReadAsync(buffer, 0, buffer.Length);
                    // A zero-byte read sends nothing and the loop rechecks the socket state.
                    if (readBytes != 0)
                        await _proxy.SendAsync(buffer, 0, readBytes);
                }
            }
            catch (Exception ex)
            {
                if (ex is System.IO.IOException)
                    LogInfo($"ForwardToProxyTask() -> Stop forwarding task since RDP connection is close.");
                else
                    LogError($"ForwardToProxyTask() -> Stop forwarding task since exception. {ex}");
            }
            // However the loop ended, the client is closed and the host is asked to drop its RDS
            // connection; this does nothing if _rdc is already null.
            await CloseRdcConnector(true);
        }

        /// <summary>
        /// Forward data to RDP client
        /// </summary>
        /// <returns></returns>
        private async Task ForwardToRdcTask()
        {
            try
            {
                var buff = new byte[8192];
                while (!IsStopped)
                {
                    // Bytes from the host; a zero count is skipped without touching the client or
                    // the idle clock.
                    var rcvBytes = await _proxy.ReceiveAsync(buff, 0, buff.Length);
                    if (rcvBytes == 0)
                        continue;
                    // Writes to whichever client is current at this moment; socket failures fall
                    // into the restart path below.
                    await _rdc.GetStream().WriteAsync(buff, 0, rcvBytes);

                    // Update receive data timeout and send ACK to RdpProxyHost
                    var now = DateTime.UtcNow.Ticks;
                    _lastDataRcvTicks = now;
                    // Throttled ACK: with the last ACK at 10.0 s, chunks at 10.4 s and 10.9 s send
                    // none, while a chunk at 11.0 s sends one and resets the clock. The host
                    // treats these ACKs as its keepalive.
                    if (TimeSpan.FromTicks(now - _lastAckSentTicks).TotalSeconds >= 1)
                    {
                        await SendAckMessageAsync();
                        _lastAckSentTicks = now;
                    }
                }
            }
            catch (Exception ex)
            {
                // Socket errors from a closed or replaced client block this thread for 500 ms and
                // restart the loop on a new task; any other error disposes the agent.
                if (ex is ObjectDisposedException ||
                    ex is System.IO.IOException)
                {
                    Thread.Sleep(500);
                    LogInfo("ForwardToRdcTask() -> Restart forwarding task.");
                    Task.Run(ForwardToRdcTask);
                }
                else
                {
                    LogError($"ForwardToRdcTask() -> Error occurs. {ex}");
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Check activity with RDP client
        /// </summary>
        /// <returns></returns>
        private async Task ActivityCheckerTask()
        {
            while (!IsStopped)
            {
                // Seconds since the last chunk from the host; e.g. last data at 100 s and a check
                // at 131 s gives 31 > 30, so the agent disposes itself.
                var diff = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - _lastDataRcvTicks).TotalSeconds;
                if (diff > _closeTimeout)
                {
                    LogDebug($"ActivityCheckerTask() -> Detect RDP proxy-agent's timeout [{diff}] exceeds [{_closeTimeout}].");
                    Dispose();
                    break;
                }
                // Checks once per second, so disposal happens up to about a second after the limit
                // is passed.
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }


        /// <summary>
        /// Close <see cref="RdpProxyHost"/> on remote device
        /// </summary>
        /// <returns></returns>
        private async Task CloseRemoteProxy()
        {
            try
            {
                // Sends CloseProxy, which the host answers by disposing itself and replying; a
                // missing or failed reply is only logged.
                var result = await SendControlMessageAsync(RdpProxyCtrlCode.CloseProxy);
                if (result.Result == RdpProxyResultCode.Succeed)
                    LogDebug($"CloseRemoteProxy() -> RDP proxy is closed on remote device.");
            }
            catch (Exception ex)
            {
                LogError($"CloseRemoteProxy() -> Error occurs. {ex}");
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
                // Asks the host to close its connection to the RDP service; the host's handler
                // closes it and replies Succeed.
                var result = await SendControlMessageAsync(RdpProxyCtrlCode.CloseConversation);
                if (result.Result == RdpProxyResultCode.Succeed)
                    LogDebug($"CloseConversation() -> Connection to RDP service is closed on remote device.");
            }
            catch (Exception ex)
            {
                LogError($"CloseConversation() -> Error occurs. {ex}");
            }
        }

        /// <summary>
        /// When user login successfully, start RDP session timeout
        /// </summary>
        /// <returns></returns>
        private async Task StartRdsTimeout()
        {
            try
            {
                // Sends LoginSuccess; the host's handler only acknowledges it with Succeed.
                var result = await SendControlMessageAsync(RdpProxyCtrlCode.LoginSuccess);
                if (result.Result == RdpProxyResultCode.Succeed)
                    LogDebug($"StartRdsTimeout() -> Connection to RDP service is closed on remote device.");
            }
            catch (Exception ex)
            {
                LogError($"StartRdsTimeout() -> Error occurs. {ex}");
            }
        }

        /// <summary>
        /// Returns the RdpProxyControl whether or not a reply came: Result holds the host's code if
        /// ControlMessageHandler completed it in time, otherwise it keeps Error from the
        /// constructor.
        /// </summary>
        private async Task<RdpProxyControl> SendControlMessageAsync(RdpProxyCtrlCode code, byte[] payload = null)
        {
            uint sqn;
            // Sequences run 0..254 and wrap; e.g. a counter value of 299 gives 299 % 255 = 44.
            lock (_sqnLock)
                sqn = _sqn++ % Byte.MaxValue;
            var control = new RdpProxyControl();
            // Registered before sending so that a fast reply finds its entry; Add throws if the
            // same sequence is still pending, and because this is outside the try, that exception
            // reaches the caller.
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
                // Waits up to 8000 ms or until the agent is cancelled; the timeout outcome is not
                // returned, so callers read Result instead.
                await control.WaitAsync(_msgSendTimeout * 1000, _cancelSource?.Token ?? CancellationToken.None);
            }
            catch (Exception ex)
            {
                LogError($"SendControlMessageAsync() -> Error occurs. {ex}");
                // On a send failure or cancellation the pending entry is dropped, so a late reply
                // finds nothing to complete.
                lock (_chControls)
                    _chControls.Remove(sqn);
            }
            return control;
        }

        /// <summary>
        /// Send ACK message to host for updating receive data timeout
        /// </summary>
        /// <returns></returns>
        private async Task SendAckMessageAsync()
        {
            try
            {
                // The ACK sets only the type, plus the default version; Code and Sequence stay
                // null and are left out of the JSON.
                var message = new RdpProxyMessage()
                {
                    Type = RdpProxyMsgType.UpdateAck
                };
                await _proxy.SendMessageAsync(ZAJsonSerializer.ToJSON(message));
            }
            catch (Exception ex)
            {
                LogError($"SendAckMessageAsync() -> Error occurs. {ex}");
            }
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
                // Messages that deserialize to null are ignored.
                var rcvMessage = ZAJsonSerializer.DeserializeJSon<RdpProxyMessage>(message);
                if (rcvMessage == null)
                    return;

                // Any other version gets an Unsupported response echoing its version and sequence,
                // and is not processed further.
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

                // Only Request and Response are handled here; other types, such as UpdateAck, are
                // ignored.
                switch (rcvMessage.Type)
                {
                    case RdpProxyMsgType.Request:
                        var result = false;
                        // CloseConversation is the only request the agent accepts; every other
                        // code is answered with Failure.
                        if (rcvMessage.Code == (uint)RdpProxyCtrlCode.CloseConversation)
                        {
                            LogDebug("ControlMessageHandler() -> Get request to close connection to RDP service.");
                            // Not awaited, and false so no CloseConversation is sent back; the
                            // response below may go out before the client is closed.
                            CloseRdcConnector(false);
                            result = true;
                        }
                        var response = new RdpProxyMessage()
                        {
                            Type = RdpProxyMsgType.Response,
                            Code = (uint)(result ? RdpProxyResultCode.Succeed : RdpProxyResultCode.Failure),
                            Sequence = rcvMessage.Sequence
                        };
                        await _proxy.SendMessageAsync(ZAJsonSerializer.ToJSON(response));
                        break;
                    case RdpProxyMsgType.Response:
                        lock (_chControls)
                        {
                            // Sequence.Value throws on a response without a sequence, which the
                            // catch below logs; replies with no pending entry are dropped.
                            if (_chControls.TryGetValue(rcvMessage.Sequence.Value, out var control))
                            {
                                _chControls.Remove(rcvMessage.Sequence.Value);
                                // Removing before completing means each pending entry is completed
                                // at most once; Complete releases the semaphore the sender awaits.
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
        /// Guards _sqn so concurrent requests get distinct counter values.
        /// </summary>
        private object _sqnLock = new object();

        private bool IsSocketClosed(Socket socket)
        {
            // Poll returns true when data can be read or the connection has closed; with zero
            // bytes available, that means the peer closed or reset it.
            return socket.Poll(0, SelectMode.SelectRead) && (socket.Available == 0);
        }
        #endregion
    }

    /// <summary>
    /// One pending control request: a sender awaits one of the Wait overloads, and Complete or
    /// Cancel releases the single-count semaphore to wake it. Result starts as Error, so a waiter
    /// that times out sees Error, while Cancel and CancelAfter set None. No Wait overload reports
    /// whether it timed out.
    /// </summary>
    internal class RdpProxyControl
    {
        /// <summary>
        /// Count 0, maximum 1: waits block until a release, and a second release with none consumed
        /// throws SemaphoreFullException.
        /// </summary>
        private SemaphoreSlim _resultArrival;

        public RdpProxyResultCode Result { get; private set; }

        public byte[] Payload { get; private set; }

        public RdpProxyControl()
        {
            Result = RdpProxyResultCode.Error;
            _resultArrival = new SemaphoreSlim(0, 1);
        }

        public void Complete(RdpProxyResultCode result, byte[] payload = null)
        {
            Result = result;
            Payload = payload;
            _resultArrival.Release();
        }

        public void Cancel()
        {
            Result = RdpProxyResultCode.None;
            _resultArrival.Release();
        }

        public void CancelAfter(int millisecondsTimeout)
        {
            Result = RdpProxyResultCode.None;
            // Result becomes None at once, but waiters wake only after the calling thread has
            // slept for the whole delay.
            Thread.Sleep(millisecondsTimeout);
            _resultArrival.Release();
        }

        public void Wait()
        {
            _resultArrival.Wait();
        }

        public void Wait(int millisecondsTimeout)
        {
            // The semaphore's bool is discarded, so a timeout returns just like a completion; the
            // same holds for the other timed overloads.
            _resultArrival.Wait(millisecondsTimeout);
        }

        public void Wait(CancellationToken cancellationToken)
        {
            _resultArrival.Wait(cancellationToken);
        }
        public void Wait(int millisecondsTimeout, CancellationToken cancellationToken)
        {
            _resultArrival.Wait(millisecondsTimeout, cancellationToken);
        }

        public async Task WaitAsync()
        {
            await _resultArrival.WaitAsync();
        }

        public async Task WaitAsync(int millisecondsTimeout)
        {
            // As with the synchronous version, the timeout result is discarded.
            await _resultArrival.WaitAsync(millisecondsTimeout);
        }

        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            await _resultArrival.WaitAsync(cancellationToken);
        }

        public async Task WaitAsync(int millisecondsTimeout, CancellationToken cancellationToken)
        {
            await _resultArrival.WaitAsync(millisecondsTimeout, cancellationToken);
        }
    }
}
