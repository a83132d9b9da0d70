/*
 * Protocol Buffers contracts for the StopStreaming command. The request identifies the stream by
 * task id, file name id and an integer channel type, and the response holds only a result code.
 */
using ProtoBuf;

namespace BRIVERIA.Galteno.Streaming.RPC.Message
{
    [ProtoContract]
    public class StopStreamingRequest
    {
        [ProtoMember(1)]
        public string TaskId;

        [ProtoMember(2)]
        public string FileNameId;

        [ProtoMember(3)]
        public int ChannelType;
    }

    [ProtoContract]
    public class StopStreamingResponse
    {
        [ProtoMember(1)]
        public int Result;
    }
}
