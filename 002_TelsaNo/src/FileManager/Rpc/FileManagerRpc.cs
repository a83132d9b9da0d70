using System;
using System.Collections.Generic;
using System.Linq;
using BRIVERIA.Galteno.Common;
using BRIVERIA.Galteno.FileManager.Rpc.Message;

namespace BRIVERIA.Galteno.FileManager.Rpc
{
    public enum RpcType
    {
        Move,
        Copy,
        Rename,
        NewFolder,
        Navigate,
        Upload,
        Download,
        P2pUpload,
        P2pDownload,
        P2pUploadV2,
        Thumbnail,
        ThumbnailP2P
    }

    public class RpcRequest : RpcMessage<RpcType, RpcRequest>
    {
        static Dictionary<RpcType, Type> ContentTypes = new Dictionary<RpcType, Type>
        {
            { RpcType.Move, typeof(MoveRequest) },
            { RpcType.Copy, typeof(CopyRequest) },
            { RpcType.Rename, typeof(RenameRequest) },
            { RpcType.NewFolder, typeof(CreateFolderRequest) },
            { RpcType.Navigate, typeof(NavigateRequest) },
            { RpcType.Upload, typeof(UploadRequest) },
            { RpcType.Download, typeof(DownloadRequest) },
            { RpcType.P2pUpload, typeof(P2pUploadRequest) },
            { RpcType.P2pDownload, typeof(P2pDownloadRequest) },
            { RpcType.P2pUploadV2, typeof(P2pUploadV2Request) },
            { RpcType.Thumbnail, typeof(ThumbsRequest) },
            { RpcType.ThumbnailP2P, typeof(ThumbsP2PRequest) },
        };

        public static byte[] Pack<T>(T content, string cusid, string deviceID)
        {
            return Pack(ContentTypes.First(x => x.Value == typeof(T)).Key, content, cusid, deviceID);
        }

        public static RpcRequest Unpack(byte[] rpcData)
        {
            return Unpack(rpcData, type => ContentTypes[type]);
        }
    }

    public class RpcResponse : RpcMessage<RpcType, RpcResponse>
    {
        static Dictionary<RpcType, Type> ContentTypes = new Dictionary<RpcType, Type>
        {
            { RpcType.Navigate, typeof(NavigateResult) },
            { RpcType.Download, typeof(byte[]) },
            { RpcType.P2pDownload, typeof(P2pDownloadResponse) },
            { RpcType.Thumbnail, typeof(ThumbsResponse) },
            { RpcType.ThumbnailP2P, typeof(ThumbsP2PResponse) },
        };

        public static byte[] Pack<T>(RpcType type, T content)
        {
            return Pack(type, content, null, null);
        }

        public static RpcResponse Unpack(byte[] rpcData)
        {
            return Unpack(rpcData, type => ContentTypes.ContainsKey(type) ? ContentTypes[type] : typeof(int));
        }
    }
}
