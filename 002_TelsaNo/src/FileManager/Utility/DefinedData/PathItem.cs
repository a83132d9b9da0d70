using System;
using ProtoBuf;

namespace BRIVERIA.Galteno.FileManager.Utility.DefinedData
{
    public enum OrderType
    {
        AscByName,
        AscByType,
        AscByDate,
        AscBySize,
        DescByName,
        DescByType,
        DescByDate,
        DescBySize
    }

    [ProtoContract]
    public class PathItem
    {
        [ProtoMember(1)]
        public string Name { get; set; }

        [ProtoMember(2)]
        public string AbsolutePath { get; set; }

        [ProtoMember(3)]
        public bool IsDirectory { get; set; }

        [ProtoMember(4)]
        public long Size { get; set; }

        [ProtoMember(5)]
        public DateTime ModifiedTime { get; set; }

        [ProtoMember(6)]
        public string Extension { get; set; }
    }

    [ProtoContract]
    public class PathItemsContainer
    {
        [ProtoMember(1)]
        public int Limit { get; set; }

        [ProtoMember(2)]
        public int Offset { get; set; }

        [ProtoMember(3)]
        public int TotalCount { get; set; }

        [ProtoMember(4)]
        public OrderType Order { get; set; }

        [ProtoMember(5)]
        public int ItemsCount { get; set; }

        [ProtoMember(6)]
        public PathItem[] PathItems { get; set; }
    }
}
