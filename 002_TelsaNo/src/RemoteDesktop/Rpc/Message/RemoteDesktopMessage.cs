using ProtoBuf;

namespace BRIVERIA.Galteno.RemoteDesktop.Rpc.Message
{
    [ProtoContract]
    public class StartRelayProxyRequest
    {
        [ProtoMember(1)]
        public string Ticket;
    }

    [ProtoContract]
    public class StartRelayProxyResponse
    {
        [ProtoMember(1)]
        public int Result;

        [ProtoMember(2)]
        public string Ticket;
    }

    [ProtoContract]
    public class StartP2pProxyRequest
    {
        [ProtoMember(1)]
        public string ChannelId;

        [ProtoMember(2)]
        public string TaskId;

        [ProtoMember(3)]
        public byte[] Blob;

        [ProtoMember(4)]
        public string LinkName;
    }

    [ProtoContract]
    public class StartP2pProxyResponse
    {
        [ProtoMember(1)]
        public int Result;
    }

    [ProtoContract]
    public class StartTcpProxyRequest
    {
        [ProtoMember(1)]
        public string ChannelId;

        [ProtoMember(2)]
        public string LinkName;
    }

    [ProtoContract]
    public class StartTcpProxyResponse
    {
        [ProtoMember(1)]
        public int Result;

        [ProtoMember(2)]
        public int Port;
    }

    [ProtoContract]
    public class StopTcpProxyRequest
    {
    }

    [ProtoContract]
    public class StopTcpProxyResponse
    {
        [ProtoMember(1)]
        public int Result;
    }
}
