using ProtoBuf;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;

namespace BRIVERIA.Galteno.FileManager.Rpc.Message
{
    [ProtoContract]
    public class ThumbsRequest
    {
        [ProtoMember(1)]
        public string[] Paths { get; set; }

        [ProtoMember(2)]
        public int Dimension { get; set; }
    }

    [ProtoContract]
    public class ThumbsResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }

        [ProtoMember(2)]
        public ThumbnailReturnInfo[] ThumbnailReturnInfos { get; set; }

        [ProtoMember(3)]
        public int ThumbnailReturnInfosCount { get; set; }
    }

    [ProtoContract]
    public class ThumbsP2PRequest
    {
        [ProtoMember(1)]
        public string ChannelId;

        [ProtoMember(2)]
        public string TaskId;

        [ProtoMember(3)]
        public byte[] Blob;

        [ProtoMember(4)]
        public string[] Paths;

        [ProtoMember(5)]
        public int Dimension;

        [ProtoMember(6)]
        public long Offset;
    }

    [ProtoContract]
    public class ThumbsP2PResponse
    {
        [ProtoMember(1)]
        public int Result;

        [ProtoMember(2)]
        public long Size;

        [ProtoMember(3)]
        public string Checksum;
    }
}
