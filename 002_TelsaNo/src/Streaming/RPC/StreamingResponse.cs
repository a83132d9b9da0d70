/*
 * Envelope for streaming responses. Pack serializes a payload, stores its bytes with the given
 * command and serializes the envelope. Unpack reads the envelope, picks the payload type from
 * ContentCmds by command and returns an envelope whose Content holds the typed payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using BRIVERIA.Galteno.Streaming.RPC.Message;

namespace BRIVERIA.Galteno.Streaming.RPC
{
    [ProtoContract]
    public class StreamingResponse
    {
        /// <summary>
        /// Maps each command to its response payload type; Unpack depends on it to decode
        /// ContentData.
        /// </summary>
        static Dictionary<StreamingCommand, Type> ContentCmds = new Dictionary<StreamingCommand, Type>
        {
            { StreamingCommand.StartRelayStreaming, typeof(StartRelayStreamingResponse) },
            { StreamingCommand.StartP2pStreaming, typeof(StartP2pStreamingResponse) },
            { StreamingCommand.StartTcpStreaming, typeof(StartTcpStreamingResponse) },
            { StreamingCommand.StopStreaming, typeof(StopStreamingResponse) },
        };

        StreamingResponse()
        {

        }

        StreamingResponse(StreamingCommand cmd, object content)
        {
            Cmd = cmd;
            Content = content;
        }

        StreamingResponse(StreamingCommand cmd, byte[] contentData)
        {
            Cmd = cmd;
            ContentData = contentData;
        }

        [ProtoMember(1)]
        public StreamingCommand Cmd { get; set; }

        public object Content { get; set; }

        [ProtoMember(2)]
        byte[] ContentData;

        /// <summary>
        /// Unlike the request side, the caller passes cmd here, so nothing checks that it matches
        /// the type of content.
        /// </summary>
        public static byte[] Pack<T>(StreamingCommand cmd, T content)
        {
            StreamingResponse rpcResp = null;

            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, content);
                rpcResp = new StreamingResponse(cmd, stream.ToArray());
            }

            byte[] rpcData;
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, rpcResp);
                rpcData = stream.ToArray();
            }
            return rpcData;
        }

        /// <summary>
        /// Has no try/catch, so malformed data or a command missing from ContentCmds throws to the
        /// caller instead of returning null.
        /// </summary>
        public static StreamingResponse Unpack(byte[] rpcData)
        {
            StreamingResponse rpcResp;

            using (MemoryStream stream = new MemoryStream(rpcData))
                rpcResp = Serializer.Deserialize<StreamingResponse>(stream);

            Type contentType = ContentCmds[rpcResp.Cmd];
            object content;

            using (MemoryStream stream = new MemoryStream(rpcResp.ContentData))
                content = contentType == null ? null : Serializer.Deserialize(contentType, stream);

            // The returned envelope has Content set and ContentData left null.
            return new StreamingResponse(rpcResp.Cmd, content);
        }
    }
}
