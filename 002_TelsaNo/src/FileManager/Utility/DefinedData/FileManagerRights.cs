using System;
using System.Collections.Generic;
using ProtoBuf;

namespace BRIVERIA.Galteno.FileManager.Utility.DefinedData
{
    [Flags]
    public enum FileManagerRights
    {
        Deny = 0,
        Read = 0x1,
        Write = 0x2,
        Get = 0x4,
        Add = 0x8,
        Delete = 0x10,

        Navigate = Read,
        Modify = Write
    }

    [ProtoContract]
    public class FileManagerRule
    {
        [ProtoMember(1)]
        public string Path { get; set; }

        [ProtoMember(2)]
        public int Rights { get; set; }

        [ProtoMember(3)]
        public bool ApplyToSubdirectory { get; set; }

        [ProtoMember(4)]
        public bool IsDirectory { get; set; }
    }

    [ProtoContract]
    public class FileManagerRules
    {
        [ProtoMember(1)]
        public string Rev { get; set; }

        [ProtoMember(2)]
        public List<FileManagerRule> Rules { get; set; }
    }
}
