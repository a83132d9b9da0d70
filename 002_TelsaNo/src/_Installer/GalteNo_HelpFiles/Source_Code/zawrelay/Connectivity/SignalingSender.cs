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
        public enum SenderStatus
        {
            Initial,
            Create,
            Start,
            Close
        }

        SignalingSecureData _secureData;

        IPEndPoint _localEndPoint;
        IPEndPoint _publicEndPoint;
        IPEndPoint _serverEndPoint;
        IPEndPoint _serverLocalEndPoint;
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
        int _receiveTimeout = 30 * 1000;
        int _receiveLocalTimeout = 15 * 1000;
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

        readonly object _closeLock = new object();

        public SignalingSender()
        {
        }
    }
}
