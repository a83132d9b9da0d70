/*
 * Protocol Buffers contracts for the StartRelayStreaming command. The request carries a task id, a
 * ticket, a file name and an integer Request field. The response returns a result code, a file
 * name id and a ticket.
 */
using ProtoBuf;

namespace BRIVERIA.Galteno.Streaming.RPC.Message
{
    [ProtoContract]
    public class StartRelayStreamingRequest
    {
        [ProtoMember(1)]
        public string TaskId;

        [ProtoMember(2)]
        public string Ticket;

        [ProtoMember(3)]
        public string FileName;

        [ProtoMember(4)]
        public int Request;
    }

    [ProtoContract]
    public class StartRelayStreamingResponse
    {
        [ProtoMember(1)]
        public int Result;

        [ProtoMember(2)]
        public string FileNameId;

        [ProtoMember(3)]
        public string Ticket;
    }
}
