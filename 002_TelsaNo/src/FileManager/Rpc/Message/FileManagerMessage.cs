using ProtoBuf;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;

namespace BRIVERIA.Galteno.FileManager.Rpc.Message
{
    [ProtoContract]
    public class UploadRequest
    {
        [ProtoMember(1)]
        public string FileName { get; set; }
        [ProtoMember(2)]
        public string DirectoryPath { get; set; }
        [ProtoMember( 3 )]
        public byte[] NewFileData { get; set; }
    }

    [ProtoContract]
    public class CreateFolderRequest
    {
        [ProtoMember( 1 )]
        public string FolderName { get; set; }

        [ProtoMember( 2 )]
        public string DirectoryPath { get; set; }
    }


    [ProtoContract]
    public class DownloadRequest
    {
        [ProtoMember( 1 )]
        public string[] ItemPaths { get; set; }

    }

    [ProtoContract]
    public class MoveRequest
    {
        [ProtoMember( 1 )]
        public string[] ItemPaths { get; set; }

        [ProtoMember( 2 )]
        public string DirectoryPath { get; set; }

    }

    [ProtoContract]
    public class CopyRequest
    {
        [ProtoMember( 1 )]
        public string[] ItemPaths { get; set; }

        [ProtoMember( 2 )]
        public string DirectoryPath { get; set; }

    }

    [ProtoContract]
    public class RenameRequest
    {
        [ProtoMember( 1 )]
        public string ItemPath { get; set; }

        [ProtoMember( 2 )]
        public string NewName { get; set; }
    }

    [ProtoContract]
    public class NavigateRequest
    {
        [ProtoMember( 1 )]
        public string DirectoryPath { get; set; }

        [ProtoMember( 2 )]
        public OrderType Order { get; set; }

        [ProtoMember( 3 )]
        public int Limit { get; set; }

        [ProtoMember( 4 )]
        public int Offset { get; set; }

        [ProtoMember( 5 )]
        public int Dimension { get; set; }
    }

    [ProtoContract]
    public class NavigateResult
    {
        [ProtoMember( 1 )]
        public int Result { get; set; }

        [ProtoMember( 2 )]
        public PathItemsContainer PathItemsContainer { get; set; }
    }

    /// <summary>
    /// P2P download request message model
    /// </summary>
    [ProtoContract]
    public class P2pDownloadRequest
    {
        /// <summary>
        /// UDT blasting channel ID
        /// </summary>
        [ProtoMember( 1 )]
        public string ChannelId;

        /// <summary>
        /// Task ID
        /// </summary>
        [ProtoMember( 2 )]
        public string TaskId;

        /// <summary>
        /// Encrypted symmetric key
        /// </summary>
        [ProtoMember( 3 )]
        public byte[] Blob;

        /// <summary>
        /// Sending file path
        /// </summary>
        [ProtoMember( 4 )]
        public string ItemPath;

        /// <summary>
        /// Start offset to sending file
        /// </summary>
        [ProtoMember( 5 )]
        public long Offset;
    }

    /// <summary>
    /// P2P download response message model
    /// </summary>
    [ProtoContract]
    public class P2pDownloadResponse
    {
        /// <summary>
        /// Result code
        /// </summary>
        [ProtoMember( 1 )]
        public int Result;

        /// <summary>
        /// Size of sending file
        /// </summary>
        [ProtoMember( 2 )]
        public long Size;
    }

    /// <summary>
    /// P2P upload request message model
    /// </summary>
    [ProtoContract]
    public class P2pUploadRequest
    {
        /// <summary>
        /// UDT blasting channel ID
        /// </summary>
        [ProtoMember( 1 )]
        public string ChannelId;

        /// <summary>
        /// Task ID
        /// </summary>
        [ProtoMember( 2 )]
        public string TaskId;

        /// <summary>
        /// Encrypted symmetric key
        /// </summary>
        [ProtoMember( 3 )]
        public byte[] Blob;

        /// <summary>
        /// Remote file path to be received
        /// </summary>
        [ProtoMember( 4 )]
        public string TargetPath;

        /// <summary>
        /// Size of the file to be received
        /// </summary>
        [ProtoMember( 5 )]
        public long Size;
    }

    /// <summary>
    /// P2P upload request v2 message model
    /// </summary>
    [ProtoContract]
    public class P2pUploadV2Request
    {
        /// <summary>
        /// UDT blasting channel ID
        /// </summary>
        [ProtoMember( 1 )]
        public string ChannelId;

        /// <summary>
        /// Task ID
        /// </summary>
        [ProtoMember( 2 )]
        public string TaskId;

        /// <summary>
        /// Encrypted symmetric key
        /// </summary>
        [ProtoMember( 3 )]
        public byte[] Blob;

        /// <summary>
        /// Remote temp file path to be received
        /// </summary>
        [ProtoMember( 4 )]
        public string TempFilePath;

        /// <summary>
        /// Remote file path to be received
        /// </summary>
        [ProtoMember( 5 )]
        public string FileName;

        /// <summary>
        /// Size of the file to be received
        /// </summary>
        [ProtoMember( 6 )]
        public long Size;

        /// <summary>
        /// hash result of file
        /// </summary>
        [ProtoMember( 7 )]
        public string Checksum;
    }
}
