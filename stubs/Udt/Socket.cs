// Stands in for UDT.Net's Udt.Socket: the same calls over TCP, bound to the local endpoint of the UDP socket UDT would have run on.
using System;
using System.Net;
using System.Net.Sockets;

namespace Udt
{
    public enum SocketState
    {
        Initial,
        Open,
        Listening,
        Connected,
        Broken,
        Closed,
    }

    public class Socket : IDisposable
    {
        private System.Net.Sockets.Socket _socket;

        public Socket(AddressFamily addressFamily, SocketType socketType)
            : this(new System.Net.Sockets.Socket(addressFamily, socketType, ProtocolType.Tcp), SocketState.Initial)
        {
        }

        private Socket(System.Net.Sockets.Socket socket, SocketState state)
        {
            _socket = socket;
            _socket.NoDelay = true;
            State = state;
        }

        public SocketState State { get; private set; }

        public IPEndPoint RemoteEndPoint => (IPEndPoint)_socket.RemoteEndPoint;

        public LingerOption LingerState
        {
            get => _socket.LingerState;
            set => _socket.LingerState = value;
        }

        public int ReceiveTimeout
        {
            get => _socket.ReceiveTimeout;
            set => _socket.ReceiveTimeout = value;
        }

        public int SendTimeout
        {
            get => _socket.SendTimeout;
            set => _socket.SendTimeout = value;
        }

        public void Bind(System.Net.Sockets.Socket udpSocket)
        {
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _socket.Bind(udpSocket.LocalEndPoint);
            State = SocketState.Open;
        }

        public void Listen(int backlog)
        {
            _socket.Listen(backlog);
            State = SocketState.Listening;
        }

        public Socket Accept() => new Socket(_socket.Accept(), SocketState.Connected);

        public void Connect(IPEndPoint endPoint)
        {
            try
            {
                _socket.Connect(endPoint);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressNotAvailable || e.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                // UDT multiplexes many connections over the one UDP port; TCP cannot open the same pair twice, so this one leaves from a fresh port.
                var socket = new System.Net.Sockets.Socket(_socket.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true, ReceiveTimeout = _socket.ReceiveTimeout, SendTimeout = _socket.SendTimeout };
                _socket.Close();
                _socket = socket;
                _socket.Connect(endPoint);
            }
            State = SocketState.Connected;
        }

        public int Send(byte[] buffer) => Send(buffer, 0, buffer.Length);

        public int Send(byte[] buffer, int offset, int size)
        {
            try
            {
                return _socket.Send(buffer, offset, size, SocketFlags.None);
            }
            catch (SocketException)
            {
                State = SocketState.Broken;
                throw;
            }
        }

        public int Receive(byte[] buffer, int offset, int size)
        {
            var received = _socket.Receive(buffer, offset, size, SocketFlags.None);
            if (received == 0 && size > 0)
            {
                State = SocketState.Broken;
                throw new SocketException((int)SocketError.ConnectionReset);
            }
            return received;
        }

        public void Close()
        {
            _socket.Close();
            State = SocketState.Closed;
        }

        public void Dispose() => Close();
    }
}
