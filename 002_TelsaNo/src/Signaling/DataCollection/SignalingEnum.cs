/*
 * Defines byte bit flags that record why a sender or receiver connection attempt succeeded or
 * failed. Each member is a distinct bit, so reasons combine with OR; for example GetLocalIP |
 * GetStun gives 0x03.
 */
namespace BRIVERIA.Galteno.Signaling.DataCollection
{
    public class SenderEnum
    {
        public enum Success : byte
        {
            /// <summary>
            /// Set by the sender when the connection succeeds over the peer's LAN endpoint.
            /// </summary>
            Local = 0x01,
            PunchAndConnect = 0x02,
            PunchAndAccept = 0x04,
            Connect = 0x08,
            Accept = 0x10
        }

        public enum Fail : byte
        {
            GetLocalIP = 0x01,
            GetStun = 0x02,
            SendZACMD = 0x04,
            GetResponse = 0x08,
            UDP = 0x10,
            UDT = 0x20,
            Exception = 0x80
        }

        public enum Hairpin : byte
        {
            UDP = 0x01,
            UDT = 0x02
        }
    }

    public class ReceiverEnum
    {
        public enum Fail : byte
        {
            GetLocalIP = 0x01,
            GetStun = 0x02,
            Start = 0x04,
            ReachMaximum = 0x08,
            Exception = 0x80
        }
    }
}
