/*
 * Protocol Buffers contracts for the StartTcpStreaming command. Unlike the StartP2pStreaming
 * request it has no blob, and the response adds an integer Port to the result code and file name
 * id.
 */
using ProtoBuf;

namespace BRIVERIA.Galteno.Streaming.RPC.Message
{
    [ProtoContract]
    public class StartTcpStreamingRequest
    {
        [ProtoMember(1)]
        public string ChannelId;

        [ProtoMember(2)]
        public string TaskId;

        [ProtoMember(3)]
        public string FileName;

        [ProtoMember(4)]
        public string LinkName;
    }

    [ProtoContract]
    public class StartTcpStreamingResponse
    {
        [ProtoMember(1)]
        public int Result;

        [ProtoMember(2)]
        public string FileNameId;

        [ProtoMember(3)]
        public int Port;
    }
}
