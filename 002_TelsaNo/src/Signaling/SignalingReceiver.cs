/*
 * Sets up one peer-to-peer link on the receiving side. Create binds a UDP socket, builds a local
 * endpoint and asks a STUN server up to three times for the public endpoint. Start then runs
 * HolePunchTask on a dedicated thread. It first tries the client's local endpoint and then the
 * public one: encrypted punch packets go out on a timer while the code blocks on ReceiveFrom. Next
 * a UDT stream is accepted or connected over that same UDP socket, and a heartbeat timer keeps it
 * alive. _socket, _secureData, _punchTimer and _signalingCTS are shared by every stage, and Close
 * tears all of them down.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

using BRIVERIA.Galteno.Signaling.Security;
using BRIVERIA.Galteno.Signaling.DataCollection;

using ZACommandWrapper.Connectivity;

namespace BRIVERIA.Galteno.Signaling
{
    /// <summary>
    /// Each instance serves one requesting client, identified by _clientId. It can be reused after
    /// Close, because Create accepts both the Initial and the Close status.
    /// </summary>
    class SignalingReceiver : GaltenoLog
    {
        /// <summary>
        /// Lifecycle states. Create runs only from Initial or Close, Start runs only from Create,
        /// and only Close sets Close.
        /// </summary>
        public enum ReceiverStatus
        {
            Initial,
            Create,
            Start,
            Close
        }

        /// <summary>
        /// Own link name. It is written into the outgoing punch data as LinkName.
        /// </summary>
        private string _id = string.Empty;
        /// <summary>
        /// ID of the requesting client. VerifyReceivedData compares it with the LinkName of
        /// incoming punch data, and FailClosed passes it to its handlers.
        /// </summary>
        private string _clientId = string.Empty;

        /// <summary>
        /// Holds the random token, the secret key and the encrypted punch payload. The same payload
        /// is sent as punch packets and later as the UDT heartbeat.
        /// </summary>
        private SignalingSecureData _secureData;

        // Network parameter
        private int _receiveTimeout = 30 * 1000;           // unit : ms
        /// <summary>
        /// The local path uses 15 s for punching and for UDT accept/connect. The public path uses
        /// _receiveTimeout, 30 s for punching, and 1.5 times that (45,000 ms) for UDT.
        /// </summary>
        private int _receiveLocalTimeout = 15 * 1000;

        /// <summary>
        /// Punch packets are resent every 1,000 ms until the punch timer is stopped.
        /// </summary>
        private double _punchInterval = 1 * 1000;          // unit : ms
        /// <summary>
        /// Once a UDT link is up, the punch timer is replaced by a heartbeat timer with this 10,000
        /// ms period.
        /// </summary>
        private double _heartbeatInterval = 10 * 1000;     // unit : ms
        /// <summary>
        /// (24 * 60 + 10) * 60 * 1000 = 87,000,000 ms, which is 24 h 10 min. After each period the
        /// token and secret key are regenerated.
        /// </summary>
        private double _expiredInterval = (24 * 60 + 10) * 60 * 1000; // unit : ms

        /// <summary>
        /// Client's public endpoint from the request. It is null when the request has an empty
        /// PublicIP, which makes HolePunchTask skip the public path.
        /// </summary>
        private IPEndPoint _clientEndPoint;
        /// <summary>
        /// Client's local endpoint from the request. It is null when LocalIP is empty, which skips
        /// the local punch.
        /// </summary>
        private IPEndPoint _clientLocalEndPoint;
        /// <summary>
        /// Set only when a packet from an unknown address passes VerifyReceivedData. When present,
        /// UdtConnectTask connects here instead of to _clientEndPoint.
        /// </summary>
        private IPEndPoint _clientNewEndPoint;
        /// <summary>
        /// Public mapping of _socket as reported by STUN. It is reset to null on every Create.
        /// </summary>
        private IPEndPoint _publicEndPoint;
        /// <summary>
        /// First local address for the STUN host, combined with the port the OS gave _socket.
        /// </summary>
        private IPEndPoint _localEndPoint;
        private IPEndPoint _stunEndPoint;

        /// <summary>
        /// One UDP socket carries the STUN query, the punch packets and every UDT socket bound onto
        /// it, so the NAT mapping found by STUN is the one the peer reaches.
        /// </summary>
        private Socket _socket;

        /// <summary>
        /// Set when an incoming UDT connection is accepted. It carries the heartbeat on the local
        /// path, and on the public path when accept wins.
        /// </summary>
        private Udt.Socket _udtAcceptSocket;
        /// <summary>
        /// Created fresh on each UdtConnectTask call. It carries the heartbeat when the connect
        /// side wins.
        /// </summary>
        private Udt.Socket _udtConnectSocket;
        /// <summary>
        /// Created lazily by UdtAcceptTask. It stays non-null while an accept is pending, and is
        /// set to null after a successful accept.
        /// </summary>
        private Udt.Socket _udtListenSocket;

        /// <summary>
        /// Kept in a field so that a later UdtAcceptTask call, made while the listen socket still
        /// exists, waits on the same pending Accept instead of starting another.
        /// </summary>
        private Task<bool> _acceptTask;

        /// <summary>
        /// Serves first as the 1 s punch timer and then as the 10 s heartbeat timer. Callers stop
        /// and dispose the old instance before SendHeartbeatTask overwrites the field.
        /// </summary>
        private System.Timers.Timer _punchTimer;
        /// <summary>
        /// Recreated by StartExpiredTimer each time a link connects or ResetExpiredTimer is called.
        /// </summary>
        private System.Timers.Timer _expiredTimer;

        private Task _holePunchTask;

        /// <summary>
        /// Result of the most recent UdpPunchTask call.
        /// </summary>
        private bool _isPunched;

        private ReceiverStatus _status;

        /// <summary>
        /// Cancelled by Close. HolePunchTask checks it between stages, and UdtPunchHandler checks
        /// it on each heartbeat tick.
        /// </summary>
        private CancellationTokenSource _signalingCTS;

        public IPEndPoint LocalEndPoint => _localEndPoint;
        public IPEndPoint PublicEndPoint => _publicEndPoint;

        public IPEndPoint ClientLocalEndPoint => _clientLocalEndPoint;

        public string ID => _id;

        public SecureString Token => _secureData.Token;

        public SecureString SecretKey => _secureData.SecretKey;

        public STUN_NatType NatType { get; private set; } = STUN_NatType.Unknow;

        public System.Net.NetworkInformation.NetworkInterfaceType NIType { get; private set; } = System.Net.NetworkInformation.NetworkInterfaceType.Unknown;

        public ReceiverStatus Status => _status;

        public bool IsPunched => _isPunched;

        public byte NICount { get; private set; }

        /// <summary>
        /// Serializes Close, which can be reached at once from timers, the hole-punch thread, the
        /// network-change callback and the finalizer.
        /// </summary>
        private Object _closeLock = new Object();

        private bool _IsConnected;

        public event EventHandler Connected;
        public event EventHandler Disconnected;

        /// <summary>
        /// The setter raises Connected or Disconnected only when the value actually changes, so
        /// assigning the same value twice raises nothing.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _IsConnected;
            }

            private set
            {
                if (_IsConnected != value)
                {
                    _IsConnected = value;
                    if (_IsConnected)
                    {
                        Connected?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        Disconnected?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the UDP socket only while the status is Start and a UDT link is up. Otherwise it
        /// returns null.
        /// </summary>
        public Socket Socket
        {
            get
            {
                if (_status == ReceiverStatus.Start && IsConnected)
                {
                    return _socket;
                }

                return null;
            }
        }

        private Object _addressChangedLock = new Object();

        /// <summary>
        /// Subscribes for the whole life of the object. The callback itself ignores changes once
        /// the status is Close.
        /// </summary>
        public SignalingReceiver()
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkAddressChangedCallback;
        }

        /// <summary>
        /// Returns false right away when the status is Create or Start. Otherwise it resets the
        /// endpoints and secrets, binds _socket and queries STUN. It returns true if either a
        /// public endpoint or a local endpoint was found. On failure, flags in reasonCollection
        /// record why.
        /// </summary>
        public async Task<bool> Create(string stunServerHost, string stunServerPort, SignalingRequest signalingRequest, string id, ReasonCollection reasonCollection)
        {
            if (_status != ReceiverStatus.Initial && _status != ReceiverStatus.Close)
            {
                return false;
            }

            try
            {
                _id = id;
                _clientId = signalingRequest.RequestID;

                // An empty IP gives a null endpoint. A malformed IP or port throws, and the outer
                // catch then closes the receiver and returns false.
                _clientEndPoint = (signalingRequest.PublicIP != string.Empty) ? new IPEndPoint(IPAddress.Parse(signalingRequest.PublicIP), Convert.ToInt32(signalingRequest.PublicPort)) : null;
                _clientLocalEndPoint = (signalingRequest.LocalIP != string.Empty) ? new IPEndPoint(IPAddress.Parse(signalingRequest.LocalIP), Convert.ToInt32(signalingRequest.LocalPort)) : null;
                _stunEndPoint = new IPEndPoint(IPAddress.Parse(stunServerHost), Convert.ToInt32(stunServerPort));
                _publicEndPoint = null;
                _clientNewEndPoint = null;
                // The listen socket is cleared so that UdtAcceptTask builds a new one for this
                // session.
                _udtListenSocket = null;

                // A new source is needed for every session, because Close cancels the old one and
                // a cancelled source stays cancelled.
                _signalingCTS = new CancellationTokenSource();

                // Fresh random strings for each session: a 32-character token and an 8-character
                // secret key.
                _secureData = new SignalingSecureData(SignalingSecurity.RandomSecureString(32),
                                                      SignalingSecurity.RandomSecureString(8));


                // Initial Udp Socket
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Port 0 lets the OS pick a free port. That port becomes part of _localEndPoint
                // and is the one STUN maps to a public port.
                _socket.Bind(new IPEndPoint(IPAddress.Any, 0));

                var localAddr = NetworkInformation.GetLocalAddress(stunServerHost);
                if (localAddr.Count > 0)
                {
                    _localEndPoint = new IPEndPoint(localAddr[0], Convert.ToInt32(_socket.LocalEndPoint.ToString().Split(':')[1]));
                    LogCritical("[Create] Local endpoint: " + _localEndPoint.ToString());
                }
                else
                {
                    LogCritical("[Create] No local endpoint");
                    _localEndPoint = null;
                    // Fail flags are OR-ed into one byte, so NoP2PIP and NoSTUN can both be
                    // reported by the same Create call.
                    reasonCollection.Fail |= (byte)Fail.NoP2PIP;
                }

                // The interface count and type are only recorded. A failure to get the best
                // interface is ignored, and NIType then stays Unknown.
                NICount = (byte)NetworkInformation.GetNetworkInterfaceCount();
                try
				{
                    NIType = NetworkInformation.GetBestInterface(stunServerHost).NetworkInterfaceType;
                }
                catch { }

                // Runs the blocking STUN queries on a worker task. It makes at most 3 attempts and
                // stops early once a public endpoint is returned. A null result leaves
                // _publicEndPoint null, which triggers the next attempt.
                await Task.Factory.StartNew(() =>
                {
                    int tryStunCount = 0;

                    do
                    {
                        // Get Public Address
                        // Local endpoint is used in get public address do not close socket
                        Stopwatch stopWatch = Stopwatch.StartNew();
                        LumiSoft.Net.STUN.Client.STUN_Result result = LumiSoft.Net.STUN.Client.STUN_Client.Query(stunServerHost, Convert.ToInt32(stunServerPort), _socket);
                        stopWatch.Stop();
                        LogDebug(string.Format("[Create] Stun query time: {0}ms", stopWatch.ElapsedMilliseconds));

                        tryStunCount++;

                        if (result != null)
                        {
                            _publicEndPoint = result.PublicEndPoint;
                            LogCritical("[Create] NAT type: " + result.NetType.ToString());
                            NatType = (STUN_NatType)result.NetType;
                        }
                    } while (tryStunCount < 3 && _publicEndPoint == null);
                }).ConfigureAwait(false);

                // Receive data with public address and can be used
                if (_publicEndPoint != null)
                {
                    LogCritical("[Create] Local Public Address: " + _publicEndPoint.ToString());
                    _status = ReceiverStatus.Create;
                    return true;
                }
                else // Use gateway to signaling
                {
                    LogCritical("[Create] Stun server Error");
                    reasonCollection.Fail |= (byte)Fail.NoSTUN;
                    reasonCollection.Exception = _stunEndPoint.ToString();

                    // Without STUN, Create still succeeds if a local endpoint exists.
                    // HolePunchTask then tries only the local path and closes when the public
                    // endpoints are missing.
                    if (_localEndPoint != null)
                    {
                        LogDebug("[Create] Use local endpoint to signaling");
                        _status = ReceiverStatus.Create;
                        return true;
                    }
                    else
                    {
                        // Close moves the status to Close and raises FailClosed with the client
                        // ID.
                        Close();
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                LogCritical("[Create] Exception", e);
                reasonCollection.Fail |= (byte)Fail.Exception;
                reasonCollection.Exception = e.ToString();

                Close();
                return false;
            }
        }

        /// <summary>
        /// Returns at once after scheduling HolePunchTask. The outcome arrives later through the
        /// Connected event, or through Close raising FailClosed and, if a link was up,
        /// Disconnected.
        /// </summary>
        public bool Start()
        {
            if (_status != ReceiverStatus.Create)
            {
                return false;
            }

            // Hole punching with public/local
            _holePunchTask = Task.Factory.StartNew(() =>
            {
                HolePunchTask();
                return;
            }, TaskCreationOptions.LongRunning);

            LogDebug("[Start] hole punch task status : " + _holePunchTask.Status.ToString());

            // The status changes only after the task is scheduled. The Socket getter needs both
            // this status and IsConnected.
            _status = ReceiverStatus.Start;
            return true;
        }

        /// <summary>
        /// Replaces the token. Incoming punch data checked after this call must carry the new value
        /// to pass VerifyReceivedData.
        /// </summary>
        public void UpdateToken()
        {
            _secureData.UpdateToken(SignalingSecurity.RandomSecureString(32));
        }

        /// <summary>
        /// Replaces the secret key. VerifyReceivedData decrypts with the current key, and
        /// UdpPunchTask encrypts with it when it builds the punch payload.
        /// </summary>
        public void UpdateSecretKey()
        {
            _secureData.UpdateSecretKey(SignalingSecurity.RandomSecureString(8));
        }

        /// <summary>
        /// Restarts the 24 h 10 min countdown from zero by replacing the expiry timer.
        /// </summary>
        public void ResetExpiredTimer()
        {
            StartExpiredTimer();
        }

        /// <summary>
        /// The steps run in order. The token is cancelled first so that running stages see it. Then
        /// the timers stop, the UDP socket and the secrets are released, and the UDT sockets close
        /// inside a try because their Close may throw. Finally IsConnected is cleared and the
        /// status is set. memberName logs which member called.
        /// </summary>
        public void Close([System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            lock (_closeLock)
            {
                LogDebug($"[Close] member ({memberName}) calls this function");
                // Cancelling before the sockets close means HolePunchTask and UdpPunchHandler
                // treat the resulting failures as cancellation and stop.
                _signalingCTS?.Cancel();

                if (_punchTimer != null)
                {
                    _punchTimer.Stop();
                    _punchTimer.Dispose();
                }

                if (_expiredTimer != null)
                {
                    _expiredTimer.Close();
                    _expiredTimer.Dispose();
                }

                // Closing the UDP socket makes a blocking ReceiveFrom in UdpPunchTask fail, and
                // its catch returns false.
                if (_socket != null)
                {
                    _socket.Close();
                    _socket.Dispose();
                }
                
                if (_secureData != null)
                {
                    _secureData.Clear();
                }

                try
                {
                    // UdtAcceptSocket is not null when local is Connected
                    if (_udtAcceptSocket != null)
                    {
                        _udtAcceptSocket.Close();
                        _udtAcceptSocket.Dispose();
                    }

                    if (_udtListenSocket != null)
                    {
                        _udtListenSocket.Close();
                        _udtListenSocket.Dispose();
                    }

                    // UdtConnectSocket is not null when public is Connected
                    if (_udtConnectSocket != null)
                    {
                        _udtConnectSocket.Close();
                        _udtConnectSocket.Dispose();
                    }
                }
                catch (Exception e)
                {
                    LogDebug("[Close] Exception", e);
                }

                // Clearing the flag through the setter raises Disconnected only when a link was
                // up.
                if (IsConnected)
                {
                    IsConnected = false;
                }

                // FailClosed is raised only on the first move into Close, so repeated Close calls
                // do not raise it again. It fires whether or not a link had been made.
                if (_status != ReceiverStatus.Close)
                {
                    _status = ReceiverStatus.Close;

                    NotifyFailClosed(_clientId);
                }
            }
        }

        public event EventHandler<string> FailClosed;
        private void NotifyFailClosed(string clientId)
        {
            FailClosed?.Invoke(this, clientId);
        }

        // Private function
        private void HolePunchTask()
        {
            // Local path first: punch the client's local endpoint for 15 s, then accept a UDT
            // connection on it. If both steps succeed, start the heartbeat and expiry timers and
            // stop there. Any failure falls through to the public path. That path needs both
            // public endpoints, punches for 30 s and then races UDT accept against connect. Every
            // failure ends in Close.
            Stopwatch stopWatch;
            bool result;

            // First use local to punch
            if (_localEndPoint != null && _clientLocalEndPoint != null)
            {
                LogCritical("[HolePunchTask] Use local endpoint to punch first");
                stopWatch = Stopwatch.StartNew();
                // UdpPunchTask leaves the 1 s punch timer running after it returns, so punch
                // packets keep flowing during the UDT accept.
                result = UdpPunchTask(useLocal: true);
                stopWatch.Stop();
                LogDebug(string.Format("[HolePunchTask] UdpPunchTask time: {0}ms, result: {1}", stopWatch.ElapsedMilliseconds, result));
                if (result)
                {
                    LogDebug("[HolePunchTask] Use local endpoint to accept");
                    stopWatch = Stopwatch.StartNew();
                    // The local path only accepts, with no connect race, and waits up to 15 s.
                    result = UdtAcceptTask(useLocal: true);
                    stopWatch.Stop();
                    LogDebug(string.Format("[Start] UdtAcceptTask time: {0}ms, result: {1}", stopWatch.ElapsedMilliseconds, result));
                    // The punch timer is stopped whatever the accept result. Either the heartbeat
                    // timer replaces it, or the public path creates its own.
                    _punchTimer.Stop();
                    _punchTimer.Dispose();

                    if (result)
                    {
                        LogCritical("[HolePunchTask] Start send heartbeat task");
                        if (!SendHeartbeatTask(_udtAcceptSocket))
                        {
                            LogDebug("[HolePunchTask] send heartbeat task failed");
                            Close();
                            return;
                        }

                        IsConnected = true;
                        // The expiry timer starts only after the link is fully up.
                        StartExpiredTimer();
                        return;
                    }
                    else
                    {
                        LogCritical("[HolePunchTask] Use local endpoint to accept failed");
                    }
                }
                else
                {
                    LogCritical("[HolePunchTask] Use local endpoint to punch failed");
                    _punchTimer.Stop();
                    _punchTimer.Dispose();
                }
            }
            else
            {
                LogCritical("[HolePunchTask] local endpoint is null");
            }

            // Both our public endpoint and the client's are needed. Without them nothing is left
            // to try, so the receiver closes.
            if (_publicEndPoint == null || _clientEndPoint == null)
            {
                LogCritical("[HolePunchTask] public endpoint is null");
                Close();
                return;
            }

            // Close may already have run from another thread, for example the network-change
            // callback. Stopping here avoids reusing disposed sockets.
            if (_signalingCTS.Token.IsCancellationRequested)
            {
                LogCritical("[HolePunchTask] _signalingCTS is cancelled");
                Close();
                return;
            }

            LogDebug("[HolePunchTask] ----------------------------");

            LogCritical("[HolePunchTask] Use client endpoint to punch");
            stopWatch = Stopwatch.StartNew();
            // Waits up to 30 s for a packet from the client's public endpoint, or a verified
            // packet from a new address.
            result = UdpPunchTask(useLocal: false);
            stopWatch.Stop();
            LogDebug(string.Format("[HolePunchTask] UdpPunchTask time: {0}ms, result: {1}", stopWatch.ElapsedMilliseconds, result));

            if (_signalingCTS.Token.IsCancellationRequested)
            {
                LogCritical("[HolePunchTask] _signalingCTS is cancelled");
                Close();
                return;
            }

            LogDebug("[HolePunchTask] ----------------------------");

            // Both branches go on to UdtTask. A failed UDP punch is not fatal, because the punch
            // timer is still sending and the UDT handshake may still get through.
            if (result)
            {
                LogCritical("[HolePunchTask] Use client endpoint to accept and connect");
                if (UdtTask())
                {
                    if (_signalingCTS.Token.IsCancellationRequested)
                    {
                        LogCritical("[HolePunchTask] _signalingCTS is cancelled");
                        Close();
                        return;
                    }

                    IsConnected = true;
                    StartExpiredTimer();
                }
                else
                {
                    Close();
                }
            }
            else
            {
                LogCritical("[HolePunchTask] Use client endpoint to punch failed, try to use client endpoint to accept and connect");
                if (UdtTask())
                {
                    if (_signalingCTS.Token.IsCancellationRequested)
                    {
                        LogCritical("[HolePunchTask] _signalingCTS is cancelled");
                        Close();
                        return;
                    }

                    IsConnected = true;
                    StartExpiredTimer();
                }
                else
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Disposes any previous expiry timer, so at most one is active. With AutoReset, the token
        /// and key are regenerated every 87,000,000 ms until Close.
        /// </summary>
        private void StartExpiredTimer()
        {
            if (_expiredTimer != null)
            {
                _expiredTimer.Close();
                _expiredTimer.Dispose();
            }

            _expiredTimer = new System.Timers.Timer();
            _expiredTimer.Interval = _expiredInterval;
            _expiredTimer.Elapsed += (sender, e) =>
            { 
                LogDebug("[StartExpiredTimer] expired timer elapsed, update token and secret key");
                UpdateToken();
                UpdateSecretKey();
            };
            _expiredTimer.AutoReset = true;
            _expiredTimer.Enabled = true;
        }

        /// <summary>
        /// Builds punch data announcing our local or public endpoint and link name. It serializes
        /// the data to JSON, AES-encrypts it with the secret key and stores the result in
        /// _secureData for the timer handlers to send. It then blocks on ReceiveFrom until an
        /// accepted sender appears, returning true, or until a timeout or error, returning false.
        /// </summary>
        private bool UdpPunchTask(bool useLocal)
        {
            // Use public endpoint to hole punch
            // Generate punch data
            SignalingReceiverPunchData punchData = new SignalingReceiverPunchData();
            // The endpoint text "host:port" splits at ':' into host at index 0 and port at index
            // 1. The socket is IPv4-only, so the address holds no colons.
            punchData.PublicIP = (useLocal) ? _localEndPoint.ToString().Split(':')[0] : _publicEndPoint.ToString().Split(':')[0];
            punchData.PublicPort = (useLocal) ? _localEndPoint.ToString().Split(':')[1] : _publicEndPoint.ToString().Split(':')[1];
            punchData.LinkName = _id;
            punchData.Expired = false;
            punchData.SecretKey = string.Empty;
            punchData.Token = string.Empty;

            byte[] punchDataBin = ZAJsonSerializer.ToJSONbin<SignalingReceiverPunchData>(punchData);

            _secureData.EncryptPunchData = SignalingSecurity.AESEncrypt(punchDataBin, SignalingSecurity.ConvertToUNSecureString(_secureData.SecretKey));

            _socket.EnableBroadcast = true;
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);

            // A new timer is created each call and stored in _punchTimer. Its handler is chosen by
            // path: the local handler targets _clientLocalEndPoint, the other targets
            // _clientEndPoint.
            _punchTimer = new System.Timers.Timer();
            _punchTimer.Interval = _punchInterval;
            if (useLocal)
            {
                _punchTimer.Elapsed -= PunchLocalHandler;
                _punchTimer.Elapsed += PunchLocalHandler;
            }
            else
            {
                _punchTimer.Elapsed -= PunchHandler;
                _punchTimer.Elapsed += PunchHandler;
            }
            _punchTimer.AutoReset = true;
            _punchTimer.Enabled = true;

            // ReceiveTimeout bounds each single wait. The token source, cancelled after the same
            // number of milliseconds, bounds the whole loop when packets from other senders keep
            // arriving. It is checked only at the top of each pass.
            _socket.ReceiveTimeout = (useLocal) ? _receiveLocalTimeout : _receiveTimeout;
            var hpCts = new CancellationTokenSource((useLocal) ? _receiveLocalTimeout : _receiveTimeout);

            IPEndPoint senderEndpointAny = new IPEndPoint(IPAddress.Any, 0);
            EndPoint senderRemote = senderEndpointAny;
            byte[] receiveBuffer = new byte[1024];

            int receiveCount = 0;

            // To verify receive data
            while (true)
            {
                try
                {
                    var hpToken = hpCts.Token;
                    if (hpToken.IsCancellationRequested)
                    {
                        LogCritical("[UdpPunchTask] cancellation has been requested, hole punch timeout");
                        _isPunched = false;
                        hpCts.Dispose();
                        return _isPunched;
                    }

                    // Blocks until a datagram arrives or the timeout passes. senderRemote is
                    // overwritten with the sender's address.
                    receiveCount = _socket.ReceiveFrom(receiveBuffer, ref senderRemote);

                    LogDebug(string.Format("[UdpPunchTask] receive {0} bytes from {1}", receiveCount, senderRemote.ToString()));

                    if (useLocal)
                    {
                        // Sender and client endpoints are compared by their "address:port" text.
                        if (senderRemote.ToString().Equals(_clientLocalEndPoint.ToString()))
                        {
                            LogDebug("[UdpPunchTask] local hole punch success");
                            _isPunched = true;
                            return _isPunched;
                        }
                        else
                        {
                            LogCritical("[UdpPunchTask] received from others : " + senderRemote.ToString());
                        }
                    }
                    else
                    {
                        // Replies from the STUN server are logged and ignored, and the loop waits
                        // again.
                        if (senderRemote.ToString().Equals(_stunEndPoint.ToString()))
                        {
                            LogDebug("[UdpPunchTask] received from stun server : " + senderRemote.ToString());
                        }
                        else if (senderRemote.ToString().Equals(_clientEndPoint.ToString()))
                        {
                            LogDebug("[UdpPunchTask] public hole punch success");
                            _isPunched = true;
                            return _isPunched;
                        }
                        else
                        {
                            LogCritical("[UdpPunchTask] received from others : " + senderRemote.ToString());

                            // A packet from an unexpected address counts only if it decrypts with
                            // our secret key and matches the client's public endpoint, client ID
                            // and token. A NAT may have mapped the client to a different port.
                            LogDebug("[UdpPunchTask] verify punch data");
                            if (VerifyReceivedData(receiveBuffer, receiveCount))
                            {
                                LogDebug("[UdpPunchTask] new public hole punch success");
                                // The new endpoint is rebuilt from the sender's text.
                                // UdtConnectTask prefers it over _clientEndPoint.
                                _clientNewEndPoint = new IPEndPoint(IPAddress.Parse(senderRemote.ToString().Split(':')[0]), Convert.ToInt32(senderRemote.ToString().Split(':')[1]));
                                _isPunched = true;
                                return _isPunched;
                            }
                            else
                            {
                                LogCritical("[UdpPunchTask] verify receive data failed");
                            }
                        }
                    }
                }
                catch (SocketException e)
                {
                    if (e.SocketErrorCode == SocketError.TimedOut)
                    {
                        LogCritical("[UdpPunchTask] ReceiveFrom occurs timeout exception");
                    }
                    else
                    {
                        LogCritical("[UdpPunchTask] ReceiveFrom occurs other socket exception : " + e.ErrorCode.ToString() + "," + e.SocketErrorCode.ToString());
                    }

                    _isPunched = false;
                    return _isPunched;
                }
                catch (Exception e)
                {
                    LogCritical("[UdpPunchTask] ReceiveFrom Exception", e);
                    _isPunched = false;
                    return _isPunched;
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread every 1 s and sends the encrypted payload to the client's public
        /// endpoint. Errors are only logged, so the timer keeps firing.
        /// </summary>
        private void PunchHandler(Object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                LogDebug(string.Format("[PunchHandler] : punch {0} bytes data", _secureData.EncryptPunchData.Length));
                _socket.SendTo(_secureData.EncryptPunchData, _clientEndPoint);
            }
            catch (Exception ex)
            {
                LogDebug("[PunchHandler] Exception", ex);
            }
        }

        /// <summary>
        /// Same as PunchHandler, but sends to the client's local endpoint during the local punch
        /// stage.
        /// </summary>
        private void PunchLocalHandler(Object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                LogDebug(string.Format("[PunchLocalHandler] : punch {0} bytes data", _secureData.EncryptPunchData.Length));
                _socket.SendTo(_secureData.EncryptPunchData, _clientLocalEndPoint);
            }
            catch (Exception ex)
            {
                LogDebug("[PunchLocalHandler] Exception", ex);
            }
        }

        /// <summary>
        /// Runs UDT accept and UDT connect at the same time over the shared UDP socket. The task
        /// that finishes first is checked. If it failed, the code waits for the other. The winning
        /// socket then gets the heartbeat timer. Returns true only if one side succeeded and the
        /// heartbeat timer started.
        /// </summary>
        private bool UdtTask()
        {
            // Udt Asynchronous
            Task<bool> acceptTask = Task.Factory.StartNew(() =>
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                var result = UdtAcceptTask(useLocal: false);
                stopWatch.Stop();
                LogDebug(string.Format("[UdtTask] UdtAcceptTask time: {0}ms, result: {1}", stopWatch.ElapsedMilliseconds, result));
                return result;
            });

            Task<bool> connectTask = Task.Factory.StartNew(() =>
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                var result = UdtConnectTask(useLocal: false);
                stopWatch.Stop();
                LogDebug(string.Format("[UdtTask] UdtConnectTask time: {0}ms, result: {1}", stopWatch.ElapsedMilliseconds, result));
                return result;
            });

            // WaitAny returns the index of the first task to finish, so 0 means accept completed
            // first, whatever its result.
            if (Task.WaitAny(new Task[] { acceptTask, connectTask }) == 0)
            {
                LogCritical(string.Format("[UdtTask] acceptTask finish first, result:{0}", acceptTask.Result));
                if (acceptTask.Result)
                {
                    // AcceptTask is finished
                    LogCritical("[UdtTask] Start send heartbeat task");
                    // Punching stops once a UDT link exists. SendHeartbeatTask then puts the
                    // heartbeat timer into the same field.
                    _punchTimer.Stop();
                    _punchTimer.Dispose();
                    if (!SendHeartbeatTask(_udtAcceptSocket))
                    {
                        LogCritical("[UdtTask] send heartbeat task failed");
                        return false;
                    }

                    return true;
                }
                else
                {
                    LogCritical("[UdtTask] Use client endpoint to accept failed, wait connect result");
                    // Wait connect result
                    connectTask.Wait();
                    if (connectTask.Result)
                    {
                        _punchTimer.Stop();
                        _punchTimer.Dispose();

                        // Accept failed, so the listen socket may still be open. Closing it frees
                        // the shared UDP socket for the connected UDT socket.
                        if (_udtListenSocket != null)
                        {
                            _udtListenSocket.Close();
                            _udtListenSocket.Dispose();
                        }

                        LogCritical("[UdtTask] Start send heartbeat task");
                        if (!SendHeartbeatTask(_udtConnectSocket))
                        {
                            LogCritical("[UdtTask] send heartbeat task failed");
                            return false;
                        }

                        return true;
                    }
                    else
                    {
                        LogCritical("[UdtTask] udt connect failed");
                        return false;
                    }
                }
            }
            else
            {
                LogCritical(string.Format("[UdtTask] connectTask finish first, result:{0}", connectTask.Result));
                // ConnectTask is finished
                if (connectTask.Result)
                {
                    _punchTimer.Stop();
                    _punchTimer.Dispose();

                    // Accept unblock may be stuck here
                    if (acceptTask.Wait(1000) == false)
                    {
                        _udtListenSocket.Close();
                        _udtListenSocket.Dispose();
                    }

                    LogCritical("[UdtTask] Start send heartbeat task");
                    if (!SendHeartbeatTask(_udtConnectSocket))
                    {
                        LogCritical("[UdtTask] send heartbeat task failed");
                        return false;
                    }

                    return true;
                }
                else
                {
                    LogCritical("[UdtTask] Use client endpoint to connect failed, wait accept result");
                    // Connect failed, so the result rests on accept, which waits up to its own 45
                    // s limit.
                    acceptTask.Wait();
                    if (acceptTask.Result)
                    {
                        LogCritical("[UdtTask] Start send heartbeat task");

                        _punchTimer.Stop();
                        _punchTimer.Dispose();
                        if (!SendHeartbeatTask(_udtAcceptSocket))
                        {
                            LogCritical("[UdtTask] send heartbeat task failed");
                            return false;
                        }

                        return true;
                    }
                    else
                    {
                        LogCritical("[UdtTask] udt accept failed");
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the listen socket only when none exists. It binds onto _socket with a backlog of
        /// 1 and starts Accept on a task. The call waits 15 s on the local path or 45 s on the
        /// public one. A later call while the listen socket persists waits on the same _acceptTask.
        /// On success the listen socket is closed and set to null, and the accepted peer is
        /// checked.
        /// </summary>
        private bool UdtAcceptTask(bool useLocal)
        {
            try
            {
                if (_udtListenSocket == null)
                {
                    _udtListenSocket = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);

                    if (useLocal)
                    {
                        _udtListenSocket.ReceiveTimeout = _receiveLocalTimeout;
                    }
                    else
                    {
                        // 30,000 ms × 1.5 = 45,000 ms, which matches the wait used below.
                        _udtListenSocket.ReceiveTimeout = (int)(_receiveTimeout * 1.5);
                    }
                    // Linger is off, so closing the socket drops unsent data instead of waiting.
                    _udtListenSocket.LingerState = new System.Net.Sockets.LingerOption(false, 0);
                    _udtListenSocket.Bind(_socket);
                    _udtListenSocket.Listen(1);

                    _acceptTask = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            // The accepted socket is stored in the field first, so the heartbeat
                            // and Close can reach it.
                            _udtAcceptSocket = _udtListenSocket.Accept();
                            _udtAcceptSocket.LingerState = new System.Net.Sockets.LingerOption(false, 0);
                            return true;
                        }
                        catch (Exception e)
                        {
                            LogCritical("[UdtAcceptTask] udt accept Exception", e);
                            return false;
                        }
                    });
                }

                if (useLocal)
                {
                    if (_acceptTask.Wait(_receiveLocalTimeout))
                    {
                        if (!_acceptTask.Result)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        LogCritical("[UdtAcceptTask] udt accept timeout");
                        return false;
                    }
                }
                else
                {
                    if (_acceptTask.Wait((int)(_receiveTimeout * 1.5)))
                    {
                        if (!_acceptTask.Result)
                        {
                            // confirm connect must be true
                            return false;
                        }
                    }
                    else
                    {
                        LogCritical("[UdtAcceptTask] udt accept timeout");
                        return false;
                    }
                }

                // Only the listening socket is closed. The accepted connection in _udtAcceptSocket
                // stays open.
                _udtListenSocket.Close();
                _udtListenSocket.Dispose();
                _udtListenSocket = null;

                // Confirm connect must be true
                if (useLocal)
                {
                    // On the local path, a connection from any address other than the client's
                    // local endpoint is refused.
                    if (_udtAcceptSocket.RemoteEndPoint.ToString().Equals(_clientLocalEndPoint.ToString()))
                    {
                        LogDebug("[UdtAcceptTask] udt accept success");
                        return true;
                    }
                    else
                    {
                        LogDebug("[UdtAcceptTask] udt accept remote endpoint not matching");
                        LogCritical("[UdtAcceptTask] udt accept remote endpoint (" + _udtAcceptSocket.RemoteEndPoint.ToString() + "), client local endpoint (" + _clientLocalEndPoint.ToString() + ")");
                        return false;
                    }
                }
                else
                {
                    // On the public path, a sender that differs from _clientEndPoint is only
                    // logged. The method still returns true, since the NAT may present a different
                    // port.
                    if (_udtAcceptSocket.RemoteEndPoint.ToString().Equals(_clientEndPoint.ToString()))
                    {
                        LogDebug("[UdtAcceptTask] udt accept success");
                    }
                    else
                    {
                        LogCritical("[UdtAcceptTask] udt accept success from others : " + _udtAcceptSocket.RemoteEndPoint.ToString());
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                LogCritical("[UdtAcceptTask] Exception", e);
                return false;
            }
        }

        /// <summary>
        /// Creates a new connect socket on each call and binds it onto _socket. It connects on a
        /// task to the client's local endpoint on the local path. On the public path it uses the
        /// verified new endpoint if one was found, otherwise the request's public endpoint. It
        /// waits 15 s or 45 s for the result.
        /// </summary>
        private bool UdtConnectTask(bool useLocal)
        {
            try
            {
                _udtConnectSocket = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
                _udtConnectSocket.LingerState = new System.Net.Sockets.LingerOption(false, 0);
                _udtConnectSocket.Bind(_socket);

                Task<bool> connectTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Connect blocks until the UDT handshake succeeds or throws. Its outcome
                        // is returned as the task result rather than thrown.
                        _udtConnectSocket.Connect(useLocal ? _clientLocalEndPoint : (_clientNewEndPoint != null) ? _clientNewEndPoint : _clientEndPoint);
                        return true;
                    }
                    catch (Exception e)
                    {
                        LogCritical("[UdtConnectTask] udt connect Exception", e);
                        return false;
                    }

                });

                if (useLocal)
                {
                    if (connectTask.Wait(_receiveLocalTimeout))
                    {
                        if (!connectTask.Result)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        LogCritical("[UdtConnectTask] udt connect timeout");
                        return false;
                    }
                }
                else
                {
                    // A timed-out wait returns false while the connect task may still be running.
                    // The result of that task is never read.
                    if (connectTask.Wait((int)(_receiveTimeout * 1.5)))
                    {
                        if (!connectTask.Result)
                        {
                            // Confirm connect can be false, need to continue polling
                            return false;
                        }
                    }
                    else
                    {
                        LogCritical("[UdtConnectTask] udt connect timeout");
                        return false;
                    }
                }

                LogDebug("[UdtConnectTask] udt connect success");
                return true;
            }
            catch (Exception e)
            {
                LogCritical("[UdtConnectTask] Exception", e);
                return false;
            }
        }

        /// <summary>
        /// Overwrites _punchTimer with a 10 s heartbeat timer bound to the given UDT socket, so the
        /// caller stops and disposes the punch timer first. Returns false only if building the
        /// timer throws.
        /// </summary>
        private bool SendHeartbeatTask(Udt.Socket udtSocket)
        {
            try
            {
                _punchTimer = new System.Timers.Timer();
                _punchTimer.Interval = _heartbeatInterval;
                // The lambda captures the winning UDT socket, so each tick sends on that
                // connection.
                _punchTimer.Elapsed += (sender, e) => { UdtPunchHandler(sender, e, udtSocket); };
                _punchTimer.AutoReset = true;
                _punchTimer.Enabled = true;
                return true;
            }
            catch (Exception e)
            {
                LogCritical("[SendHeartbeatTask] Exception", e);
                return false;
            }
        }

        /// <summary>
        /// Each tick sends the encrypted punch payload as a heartbeat. The receiver closes when the
        /// session was cancelled, when the socket is not Connected after the send, or when the send
        /// throws.
        /// </summary>
        private void UdtPunchHandler(Object source, System.Timers.ElapsedEventArgs e, Udt.Socket udtSocket)
        {
            try
            {
                if (_signalingCTS.Token.IsCancellationRequested)
                {
                    LogDebug("[UdtPunchHandler] _signalingCTS is cancelled");
                    Close();
                    return;
                }

                LogDebug("[UdtPunchHandler] send heartbeat");
                udtSocket.Send(_secureData.EncryptPunchData, 0, _secureData.EncryptPunchData.Length);

                LogDebug(string.Format("[UdtPunchHandler] udt socket state : {0}", udtSocket.State));
                if (udtSocket.State != Udt.SocketState.Connected)
                {
                    LogCritical("[UdtPunchHandler] udt socket is disconnected");
                    Close();
                }
            }
            catch (Exception ex)
            {
                LogCritical("[UdtPunchHandler] Exception", ex);
                Close();
            }
        }

        /// <summary>
        /// Copies the receiveCount bytes, decrypts them with the current secret key and
        /// deserializes them as sender punch data. The checks run in order: public "ip:port", then
        /// link name, then token. The first mismatch returns false. Any exception, for example from
        /// decryption or parsing, also returns false.
        /// </summary>
        private bool VerifyReceivedData(byte[] receiveRawData, int receiveCount)
        {
            try
            {
                // Only the received bytes are copied. The 1024-byte buffer may still hold
                // leftovers from a longer earlier datagram.
                byte[] dataBin = new byte[receiveCount];

                // Compare security
                Array.Copy(receiveRawData, 0, dataBin, 0, receiveCount);

                SignalingSenderPunchData receiveData = ZAJsonSerializer.DeserializeJSonbin<SignalingSenderPunchData>(SignalingSecurity.AESDecrypt(dataBin, SignalingSecurity.ConvertToUNSecureString(_secureData.SecretKey)));
                // The "ip:port" text from the payload must match the text form of _clientEndPoint
                // exactly.
                if (!(receiveData.PublicIP + ":" + receiveData.PublicPort).Equals(_clientEndPoint.ToString()))
                {
                    LogDebug("[VerifyReceivedData] compare punch data failed");
                    LogCritical("[VerifyReceivedData] public ip/port not matching s(" + receiveData.PublicIP + ":" + receiveData.PublicPort + "), r(" + _clientEndPoint.ToString() + ")");
                    return false;
                }
                else if (!receiveData.LinkName.Equals(_clientId))
                {
                    LogDebug("[VerifyReceivedData] compare punch data failed");
                    LogCritical("[VerifyReceivedData] link name not matching s(" + receiveData.LinkName + "), r(" + _clientId + ")");
                    return false;
                }
                else if (!receiveData.Token.Equals(SignalingSecurity.ConvertToUNSecureString(_secureData.Token)))
                {
                    LogDebug("[VerifyReceivedData] compare punch data failed");
                    LogCritical("[VerifyReceivedData] token not matching");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                LogCritical("[VerifyReceivedData] Exception", e);
                return false;
            }
        }

        /// <summary>
        /// When the network address changes and the receiver is not closed, the callback checks
        /// that the local P2P address still exists. If it does not, the receiver closes. The lock
        /// keeps bursts of change events from overlapping, and exceptions are only logged.
        /// </summary>
        private void NetworkAddressChangedCallback(object sender, EventArgs e)
        {
            lock (_addressChangedLock)
            {
                try
                {
                    if (_status != ReceiverStatus.Close)
                    {
                        LogDebug("[NetworkAddressChangedCallback] Network address changed trigger");
                        if (!NetworkInformation.CheckAddress(_localEndPoint.Address))
                        {
                            LogCritical(string.Format("[NetworkAddressChangedCallback] P2P address: {0} is not available, close receiver", _localEndPoint.Address));
                            Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogCritical("[NetworkAddressChangedCallback] Exception: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// The finalizer runs Close, which can raise Disconnected and FailClosed on the finalizer
        /// thread, and then disposes the cancellation source.
        /// </summary>
        ~SignalingReceiver()
        {
            Close();
            _signalingCTS?.Dispose();
        }
    }
}
