/*
 * Wraps a streaming command's Protocol Buffers payload in an envelope that also carries the
 * command and the client's cusid and device id. Pack serializes the payload, finds its command
 * from the payload type in ContentCmds, and then serializes the envelope around those bytes.
 * Unpack reverses both steps, using the command to pick the payload type, and returns an envelope
 * whose Content holds the typed payload. Unpack logs any failure and returns null.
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
    public class StreamingRequest : GaltenoLog
    {
        /// <summary>
        /// Maps each command to its request payload type; Pack looks entries up by value and Unpack
        /// by key, so a new command needs an entry here.
        /// </summary>
        static Dictionary<StreamingCommand, Type> ContentCmds = new Dictionary<StreamingCommand, Type>
        {
            { StreamingCommand.StartRelayStreaming, typeof(StartRelayStreamingRequest) },
            { StreamingCommand.StartP2pStreaming, typeof(StartP2pStreamingRequest) },
            { StreamingCommand.StartTcpStreaming, typeof(StartTcpStreamingRequest) },
            { StreamingCommand.StopStreaming, typeof(StopStreamingRequest) },
        };

        /// <summary>
        /// Parameterless constructor that lets the serializer build instances during
        /// deserialization.
        /// </summary>
        StreamingRequest()
        {
        }

        StreamingRequest(StreamingCommand cmd, object content, string cusid, string deviceID)
        {
            Cmd = cmd;
            Content = content;
            ClientCusid = cusid;
            ClientDeviceID = deviceID;
        }

        StreamingRequest(StreamingCommand cmd, byte[] contentData, string cusid, string deviceID)
        {
            Cmd = cmd;
            ContentData = contentData;
            ClientCusid = cusid;
            ClientDeviceID = deviceID;
        }

        [ProtoMember(1)]
        public StreamingCommand Cmd { get; set; }

        /// <summary>
        /// Not serialized; it is set only on objects built by Unpack, while ContentData holds the
        /// payload bytes on the wire.
        /// </summary>
        public object Content { get; set; }

        [ProtoMember(2)]
        byte[] ContentData;

        [ProtoMember(3)]
        public string ClientCusid { get; }

        [ProtoMember(4)]
        public string ClientDeviceID { get; }

        public static byte[] Pack<T>(T content, String cusid, String deviceID)
        {
            StreamingRequest rpcReq = null;

            using (MemoryStream stream = new MemoryStream())
            {
                // A payload type missing from ContentCmds matches no entry, so cmd becomes the
                // enum's default value.
                StreamingCommand cmd = ContentCmds.FirstOrDefault(x => x.Value == typeof(T)).Key;
                Serializer.Serialize(stream, content);
                rpcReq = new StreamingRequest(cmd, stream.ToArray(), cusid, deviceID);
            }

            byte[] rpcData;
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, rpcReq);
                rpcData = stream.ToArray();
            }
            return rpcData;
        }

        public static StreamingRequest Unpack(byte[] rpcData)
        {
            StreamingRequest rpcReq = null;

            try
            {
                using (MemoryStream stream = new MemoryStream(rpcData))
                    rpcReq = Serializer.Deserialize<StreamingRequest>(stream);

                // An unmapped Cmd makes the indexer throw, and the catch turns that into a null
                // result.
                Type contentType = ContentCmds[rpcReq.Cmd];
                object content;

                using (MemoryStream stream = new MemoryStream(rpcReq.ContentData))
                    content = contentType == null ? null : Serializer.Deserialize(contentType, stream);

                return new StreamingRequest(rpcReq.Cmd, content, rpcReq.ClientCusid, rpcReq.ClientDeviceID);
            }
            catch (Exception ex)
            {
                LogCriticalStatic(ex, "RpcRequest", "Unpack() -> Error occurs. Type = " + (rpcReq == null ? "Unknown" : rpcReq.Cmd.ToString()));
                return null;
            }
        }
    }
}
