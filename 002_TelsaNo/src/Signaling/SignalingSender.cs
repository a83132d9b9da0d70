/*
 * Runs the initiating side of a NAT traversal. Create binds one UDP socket and learns this host's
 * LAN and public endpoints. Start uses the peer's reply to punch a hole and opens a UDT connection
 * over that same socket, and a background loop then watches the connection until it breaks. Calls
 * must go Create, then Start; Close works at any time and leaves the object where Create can run
 * again. IsConnected raises Connected or Disconnected only when its value changes, and outcome
 * bits are OR-ed into the caller's ReasonCollection.
 */
using BRIVERIA.Galteno.Signaling;
using BRIVERIA.Galteno.Signaling.DataCollection;
using BRIVERIA.Galteno.Signaling.Security;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ZACommandWrapper.Connectivity;

namespace BRIVERIA.Galteno.Signaling
{
    class SignalingSender : GaltenoLog
    {
        /// <summary>
        /// Lifecycle stage: Create accepts only Initial or Close, and Start accepts only Create.
        /// </summary>
        public enum SenderStatus
        {
            Initial,
            Create,
            Start,
            Close
        }

        /// <summary>
        /// Token and secret key from the peer's response, set in Start and wiped in Close.
        /// </summary>
        SignalingSecureData _secureData;

        IPEndPoint _localEndPoint;
        IPEndPoint _publicEndPoint;
        IPEndPoint _serverEndPoint;
        IPEndPoint _serverLocalEndPoint;
        /// <summary>
        /// The peer address actually seen during the public punch when it differs from the
        /// advertised one; null otherwise.
        /// </summary>
        IPEndPoint _serverNewEndPoint;
        IPEndPoint _stunEndPoint;
        Socket _socket;
        Udt.Socket _udtConnectSocket;
        Udt.Socket _udtAcceptSocket;
        Udt.Socket _udtListenSocket;
        System.Timers.Timer _punchTimer;
        Task _receiveHeartbeatTask;
        bool _isPunched;
        SenderStatus _status;
        CancellationTokenSource _signalingCTS;

        string _id = string.Empty;
        string _serverId = string.Empty;
        /// <summary>
        /// Timeouts in milliseconds: 30000 for the public path and 15000 for the LAN path. Each is
        /// used for every blocking ReceiveFrom and as the UDT connect deadline.
        /// </summary>
        int _receiveTimeout = 30 * 1000;
        int _receiveLocalTimeout = 15 * 1000;
        /// <summary>
        /// Punch datagrams are resent every 1000 ms while waiting for the peer.
        /// </summary>
        double _punchInterval = 1000;
        double _heartbeatInterval = 10 * 1000;

        public IPEndPoint LocalEndPoint
        {
            get { return _localEndPoint; }
        }

        public IPEndPoint PublicEndPoint
        {
            get { return _publicEndPoint; }
        }

        /// <summary>
        /// Set in Start to whichever peer endpoint the UDT connection used, unlike the
        /// _serverEndPoint field, which holds the advertised public address.
        /// </summary>
        public IPEndPoint ServerEndPoint { get; private set; }

        public IPEndPoint ServerLocalEndPoint
        {
            get { return _serverLocalEndPoint; }
        }

        public bool IsLocalPunched { get; private set; }

        public string ID
        {
            get { return _id; }
        }

        public SecureString Token
        {
            get { return _secureData.Token; }
        }

        public SecureString SecretKey
        {
            get { return _secureData.SecretKey; }
        }

        public STUN_NatType NatType { get; private set; } = STUN_NatType.StunTypeUnknown;
        public NetworkInterfaceType NIType { get; private set; } = NetworkInterfaceType.Unknown;
        public SenderStatus Status
        {
            get { return _status; }
        }

        public bool IsPunched
        {
            get { return _isPunched; }
        }

        public byte NICount
        {
            get; private set;
        }

        public byte HairpinReason
        {
            get; private set;
        }

        public event EventHandler Connected;
        public event EventHandler Disconnected;

        bool _IsConnected = false;
        public bool IsConnected
        {
            get { return _IsConnected; }
            // Raises Connected on a change from false to true and Disconnected on a change from
            // true to false; setting the same value raises nothing.
            private set
            {
                if (_IsConnected != value)
                {
                    _IsConnected = value;
                    if (_IsConnected)
                        Connected?.Invoke(this, EventArgs.Empty);
                    else
                        Disconnected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Exposes the raw UDP socket only after Start has succeeded and while the sender is
        /// connected; null in every other state.
        /// </summary>
        public Socket Socket
        {
            get
            {
                if (_status == SenderStatus.Start && IsConnected)
                {
                    return _socket;
                }
                return null;
            }
        }

        /// <summary>
        /// Serializes Close, which both outside callers and the heartbeat thread call.
        /// </summary>
        readonly object _closeLock = new object();

        public SignalingSender()
        {
        }

        /// <summary>
        /// Binds a UDP socket to any port on all IPv4 interfaces and asks STUN, through that same
        /// socket, for its public mapping, so the public endpoint belongs to the socket later used
        /// for punching. Returns false only if something throws or if neither a local nor a public
        /// endpoint was found; a single missing endpoint only adds its flag.
        /// </summary>
        public async Task<bool> Create(string stunServerHost, string stunServerPort, string id, ReasonCollection reasonCollection)
        {
            if (_status != SenderStatus.Initial && _status != SenderStatus.Close)
            {
                return false;
            }

            try
            {
                _id = id;
                _stunEndPoint = new IPEndPoint(IPAddress.Parse(stunServerHost), Convert.ToInt32(stunServerPort));
                _publicEndPoint = null;
                _signalingCTS = new CancellationTokenSource();

                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _socket.Bind(new IPEndPoint(IPAddress.Any, 0));

                var localAddr = NetworkInformation.GetLocalAddress(stunServerHost);
                // Pairs the first address returned by GetLocalAddress for the STUN host with the
                // port assigned to the socket by Bind.
                _localEndPoint = localAddr.Count > 0 ? new IPEndPoint(localAddr[0], ((IPEndPoint)_socket.LocalEndPoint).Port) : null;
                if (_localEndPoint == null)
                {
                    LogCritical("[Create] No local endpoint");
                    reasonCollection.Fail |= (byte)SenderEnum.Fail.GetLocalIP;
                }

                // The interface count is cast to byte, so counts above 255 wrap; a failing
                // interface-type lookup below leaves NIType as Unknown.
                NICount = (byte)NetworkInformation.GetNetworkInterfaceCount();
                try
                {
                    NIType = NetworkInformation.GetBestInterface(stunServerHost).NetworkInterfaceType;
                }
                catch { }

                await Task.Run(() =>
                {
                    // Makes up to 3 STUN queries, stopping at the first that returns a result, and
                    // takes NatType from that result.
                    for (int tryStunCount = 0; tryStunCount < 3 && _publicEndPoint == null; tryStunCount++)
                    {
                        LumiSoft.Net.STUN.Client.STUN_Result result = LumiSoft.Net.STUN.Client.STUN_Client.Query(stunServerHost, _stunEndPoint.Port, _socket);
                        if (result != null)
                        {
                            _publicEndPoint = result.PublicEndPoint;
                            NatType = (STUN_NatType)result.NetType;
                        }
                    }
                }).ConfigureAwait(false);

                // Without a public endpoint only the LAN path remains, so Create still succeeds if
                // a local endpoint exists.
                if (_publicEndPoint == null)
                {
                    LogCritical("[Create] Stun server Error");
                    reasonCollection.Fail |= (byte)SenderEnum.Fail.GetStun;
                    if (_localEndPoint == null)
                    {
                        Close();
                        return false;
                    }
                }

                _status = SenderStatus.Create;
                return true;
            }
            catch (Exception e)
            {
                LogCritical("[Create] Exception", e);
                // The Exception flag sets 0x80, and the full exception text is kept for the
                // caller's response.
                reasonCollection.Fail |= (byte)SenderEnum.Fail.Exception;
                reasonCollection.Exception = e.ToString();
                Close();
                return false;
            }
        }

        /// <summary>
        /// Consumes the peer's reply. It tries the peer's LAN endpoint first with the 15 s timeout,
        /// then the public endpoint with 30 s, and each path needs both a UDP punch and a UDT
        /// connect. Either success starts the heartbeat loop and sets IsConnected; if both fail,
        /// the UDT flag is set and the sender is closed.
        /// </summary>
        public bool Start(SignalingResponse response, ReasonCollection reasonCollection)
        {
            if (_status != SenderStatus.Create)
            {
                return false;
            }

            _serverId = response.LinkName;
            // Empty IP strings give null endpoints, which skip the matching path below.
            _serverEndPoint = !string.IsNullOrEmpty(response.PublicIP) ? new IPEndPoint(IPAddress.Parse(response.PublicIP), Convert.ToInt32(response.PublicPort)) : null;
            _serverLocalEndPoint = !string.IsNullOrEmpty(response.LocalIP) ? new IPEndPoint(IPAddress.Parse(response.LocalIP), Convert.ToInt32(response.LocalPort)) : null;
            _serverNewEndPoint = null;
            _secureData = new SignalingSecureData(SignalingSecurity.ConvertToSecureString(response.Token), SignalingSecurity.ConvertToSecureString(response.SecretKey));
            // Set before punching; Socket still returns null until IsConnected becomes true.
            _status = SenderStatus.Start;

            // UdtConnect runs only after its UdpPunch has succeeded, because && short-circuits.
            if (_localEndPoint != null && _serverLocalEndPoint != null && UdpPunch(_serverLocalEndPoint, _receiveLocalTimeout) && UdtConnect(_serverLocalEndPoint, _receiveLocalTimeout))
            {
                reasonCollection.Success |= (byte)SenderEnum.Success.Local;
                IsLocalPunched = true;
                ServerEndPoint = _serverLocalEndPoint;
            }
            else if (_publicEndPoint != null && _serverEndPoint != null && UdpPunch(_serverEndPoint, _receiveTimeout) && UdtConnect(_serverNewEndPoint ?? _serverEndPoint, _receiveTimeout))
            {
                // After a public punch, both the connect and the recorded ServerEndPoint use the
                // address the peer actually answered from, when it differed from the advertised
                // one.
                reasonCollection.Success |= (byte)SenderEnum.Success.PunchAndConnect;
                ServerEndPoint = _serverNewEndPoint ?? _serverEndPoint;
            }
            else
            {
                LogCritical("[Start] hole punch failed");
                reasonCollection.Fail |= (byte)SenderEnum.Fail.UDT;
                Close();
                return false;
            }

            // LongRunning hints that the blocking receive loop should get its own thread instead
            // of a pool thread.
            _receiveHeartbeatTask = Task.Factory.StartNew(ReceiveHeartbeat, TaskCreationOptions.LongRunning);
            IsConnected = true;
            return true;
        }

        /// <summary>
        /// Sends the encrypted punch message to target every second from a timer while this thread
        /// blocks on ReceiveFrom. The message advertises this side's LAN endpoint when target is
        /// the peer's LAN endpoint, and its public endpoint otherwise. A datagram from target
        /// counts as success. On the public path, a datagram from any sender other than the STUN
        /// server also counts, and its source is kept in _serverNewEndPoint. A receive timeout or
        /// socket error ends with false, and the timer is stopped in every case.
        /// </summary>
        bool UdpPunch(IPEndPoint target, int timeout)
        {
            SignalingSenderPunchData punchData = new SignalingSenderPunchData()
            {
                PublicIP = (target == _serverLocalEndPoint ? _localEndPoint : _publicEndPoint).Address.ToString(),
                PublicPort = (target == _serverLocalEndPoint ? _localEndPoint : _publicEndPoint).Port.ToString(),
                LinkName = _id,
                Token = SignalingSecurity.ConvertToUNSecureString(_secureData.Token)
            };
            // Encrypted once with the plain-text secret key and cached, so the timer ticks resend
            // identical bytes.
            _secureData.EncryptPunchData = SignalingSecurity.AESEncrypt(ZAJsonSerializer.ToJSONbin(punchData), SignalingSecurity.ConvertToUNSecureString(_secureData.SecretKey));

            _punchTimer = new System.Timers.Timer(_punchInterval);
            _punchTimer.Elapsed += (sender, e) =>
            {
                try
                {
                    _socket.SendTo(_secureData.EncryptPunchData, target);
                }
                catch (Exception ex)
                {
                    LogDebug("[UdpPunch] Exception", ex);
                }
            };
            _punchTimer.Enabled = true;

            // Each ReceiveFrom waits up to timeout; a datagram that matches neither accepted case
            // restarts the wait.
            _socket.ReceiveTimeout = timeout;
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] receiveBuffer = new byte[1024];
            try
            {
                while (!_signalingCTS.IsCancellationRequested)
                {
                    _socket.ReceiveFrom(receiveBuffer, ref remote);
                    if (remote.Equals(target))
                    {
                        // One immediate reply, so the peer also sees a datagram from this side
                        // without waiting for the next tick.
                        _socket.SendTo(_secureData.EncryptPunchData, target);
                        _isPunched = true;
                        return true;
                    }
                    // This is a reference comparison, so the branch applies only to the public
                    // punch, where the peer may answer from an endpoint other than the one it
                    // advertised.
                    if (!remote.Equals(_stunEndPoint) && target == _serverEndPoint)
                    {
                        LogCritical("[UdpPunch] received from others : " + remote.ToString());
                        _serverNewEndPoint = (IPEndPoint)remote;
                        _socket.SendTo(_secureData.EncryptPunchData, remote);
                        _isPunched = true;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                LogCritical("[UdpPunch] ReceiveFrom Exception", e);
            }
            finally
            {
                _punchTimer.Stop();
                _punchTimer.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Repeatedly creates a UDT socket layered on the punched UDP socket and connects to
        /// target. After a failure it retries every 200 ms until the deadline or cancellation; with
        /// a 15000 ms timeout and attempts that fail at once, that is about 75 attempts.
        /// </summary>
        bool UdtConnect(IPEndPoint target, int timeout)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeout);
            while (!_signalingCTS.IsCancellationRequested && DateTime.Now < deadline)
            {
                try
                {
                    _udtConnectSocket = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
                    // With linger off, Close on a failed attempt returns without waiting for
                    // pending data.
                    _udtConnectSocket.LingerState = new LingerOption(false, 0);
                    _udtConnectSocket.Bind(_socket);
                    _udtConnectSocket.Connect(target);
                    return true;
                }
                catch (Exception e)
                {
                    LogDebug("[UdtConnect] udt connect Exception", e);
                    _udtConnectSocket.Close();
                    Thread.Sleep(200);
                }
            }
            return false;
        }

        /// <summary>
        /// Reads and discards whatever arrives on the UDT connection; its job is to notice when the
        /// connection breaks. Receive throws once the connection fails or Close has closed the
        /// socket, and the method then calls Close, which raises Disconnected if the sender was
        /// connected.
        /// </summary>
        void ReceiveHeartbeat()
        {
            byte[] buffer = new byte[1024];
            try
            {
                while (!_signalingCTS.IsCancellationRequested)
                {
                    _udtConnectSocket.Receive(buffer, 0, buffer.Length);
                }
            }
            catch (Exception e)
            {
                LogCritical("[ReceiveHeartbeat] udt socket is disconnected", e);
            }
            Close();
        }

        /// <summary>
        /// Tears down in order: it cancels first so the punch, connect and heartbeat loops stop,
        /// then disposes the timer and closes the UDT socket, then the UDP socket beneath it, then
        /// wipes the secrets. IsConnected raises Disconnected only on the call that finds it true,
        /// and status Close lets Create run again.
        /// </summary>
        public void Close([System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            lock (_closeLock)
            {
                LogDebug($"[Close] member ({memberName}) calls this function");
                _signalingCTS?.Cancel();
                _punchTimer?.Dispose();
                _udtConnectSocket?.Close();
                _socket?.Close();
                _secureData?.Clear();
                IsConnected = false;
                _status = SenderStatus.Close;
            }
        }
    }
}
