/*
 * Protocol Buffers contracts for the StartP2pStreaming command. The request names the channel,
 * task, file and link and carries an opaque byte blob. The response returns an integer result and
 * a file name id.
 */
using ProtoBuf;

namespace BRIVERIA.Galteno.Streaming.RPC.Message
{
    [ProtoContract]
    public class StartP2pStreamingRequest
    {
        [ProtoMember(1)]
        public string ChannelId;

        [ProtoMember(2)]
        public string TaskId;

        [ProtoMember(3)]
        public byte[] Blob;

        [ProtoMember(4)]
        public string FileName;
        [ProtoMember(5)]
        public string LinkName;
    }

    [ProtoContract]
    public class StartP2pStreamingResponse
    {
        [ProtoMember(1)]
        public int Result;

        [ProtoMember(2)]
        public string FileNameId;
    }
}
