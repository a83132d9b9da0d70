// Stands in for LumiSoft.Net's STUN client: binding requests (RFC 5389) over the caller's UDP socket, NAT type from the RFC 3489 tests.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LumiSoft.Net.STUN.Client
{
    public enum STUN_NetType
    {
        UdpBlocked,
        OpenInternet,
        SymmetricUdpFirewall,
        FullCone,
        RestrictedCone,
        PortRestrictedCone,
        Symmetric,
    }

    public class STUN_Result
    {
        public STUN_Result(STUN_NetType netType, IPEndPoint publicEndPoint)
        {
            NetType = netType;
            PublicEndPoint = publicEndPoint;
        }

        public STUN_NetType NetType { get; }
        public IPEndPoint PublicEndPoint { get; }
    }

    public static class STUN_Client
    {
        private const uint MagicCookie = 0x2112A442;
        private const int ChangeIp = 0x04, ChangePort = 0x02;

        public static STUN_Result Query(string host, int port, Socket socket)
        {
            var server = new IPEndPoint(Dns.GetHostAddresses(host).First(a => a.AddressFamily == socket.AddressFamily), port);
            var test1 = Transact(socket, server, 0);
            if (test1 == null)
            {
                return new STUN_Result(STUN_NetType.UdpBlocked, null);
            }
            var mapped = test1.Item1;
            var test2 = Transact(socket, server, ChangeIp | ChangePort);
            if (IsLocal(mapped, (IPEndPoint)socket.LocalEndPoint))
            {
                return new STUN_Result(test2 != null ? STUN_NetType.OpenInternet : STUN_NetType.SymmetricUdpFirewall, mapped);
            }
            if (test2 != null)
            {
                return new STUN_Result(STUN_NetType.FullCone, mapped);
            }
            var other = test1.Item2 != null ? Transact(socket, test1.Item2, 0) : null;
            if (other != null && !other.Item1.Equals(mapped))
            {
                return new STUN_Result(STUN_NetType.Symmetric, mapped);
            }
            var test3 = Transact(socket, server, ChangePort);
            return new STUN_Result(test3 != null ? STUN_NetType.RestrictedCone : STUN_NetType.PortRestrictedCone, mapped);
        }

        private static bool IsLocal(IPEndPoint mapped, IPEndPoint local)
        {
            return mapped.Port == local.Port && (mapped.Address.Equals(local.Address) || (local.Address.Equals(IPAddress.Any) &&
                NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses).Any(a => a.Address.Equals(mapped.Address))));
        }

        // Sends a binding request (with CHANGE-REQUEST flags if any) up to 3 times; returns the mapped and the server's other address, or null without a success answer.
        private static Tuple<IPEndPoint, IPEndPoint> Transact(Socket socket, IPEndPoint server, int changeFlags)
        {
            var request = new byte[changeFlags == 0 ? 20 : 28];
            request[1] = 0x01;
            request[3] = (byte)(request.Length - 20);
            WriteUInt32(request, 4, MagicCookie);
            var transactionId = new byte[12];
            new Random().NextBytes(transactionId);
            Buffer.BlockCopy(transactionId, 0, request, 8, 12);
            if (changeFlags != 0)
            {
                request[21] = 0x03;
                request[23] = 0x04;
                request[27] = (byte)changeFlags;
            }
            var buffer = new byte[2048];
            for (var attempt = 0; attempt < 3; attempt++)
            {
                socket.SendTo(request, server);
                while (socket.Poll(500 * 1000, SelectMode.SelectRead))
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    var length = socket.ReceiveFrom(buffer, ref from);
                    if (length < 20 || !buffer.Skip(8).Take(12).SequenceEqual(transactionId))
                    {
                        continue;
                    }
                    if (buffer[0] != 0x01 || buffer[1] != 0x01)
                    {
                        return null;
                    }
                    return ParseAddresses(buffer, Math.Min(length, 20 + (buffer[2] << 8 | buffer[3])));
                }
            }
            return null;
        }

        private static Tuple<IPEndPoint, IPEndPoint> ParseAddresses(byte[] message, int length)
        {
            IPEndPoint mapped = null, xorMapped = null, other = null;
            for (var offset = 20; offset + 4 <= length;)
            {
                var type = message[offset] << 8 | message[offset + 1];
                var size = message[offset + 2] << 8 | message[offset + 3];
                var value = offset + 4;
                if (message[value + 1] == 0x01 && size >= 8)
                {
                    var port = message[value + 2] << 8 | message[value + 3];
                    var address = new byte[4];
                    Buffer.BlockCopy(message, value + 4, address, 0, 4);
                    if (type == 0x0020 || type == 0x8020)
                    {
                        port ^= (int)(MagicCookie >> 16);
                        for (var i = 0; i < 4; i++)
                        {
                            address[i] ^= (byte)(MagicCookie >> (24 - 8 * i));
                        }
                        xorMapped = new IPEndPoint(new IPAddress(address), port);
                    }
                    else if (type == 0x0001)
                    {
                        mapped = new IPEndPoint(new IPAddress(address), port);
                    }
                    else if (type == 0x0005 || type == 0x802C)
                    {
                        other = new IPEndPoint(new IPAddress(address), port);
                    }
                }
                offset = value + (size + 3) / 4 * 4;
            }
            var publicEndPoint = xorMapped ?? mapped;
            return publicEndPoint == null ? null : Tuple.Create(publicEndPoint, other);
        }

        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            for (var i = 0; i < 4; i++)
            {
                buffer[offset + i] = (byte)(value >> (24 - 8 * i));
            }
        }
    }
}
