using System;
using System.Collections.Generic;
using System.Linq;
using BRIVERIA.Galteno.Common;
using BRIVERIA.Galteno.RemoteDesktop.Rpc.Message;

namespace BRIVERIA.Galteno.RemoteDesktop.Rpc
{
    public enum RpcType
    {
        StartRelayProxy,
        StartP2pProxy,
        StartTcpProxy,
        StopTcpProxy
    }

    public class RpcRequest : RpcMessage<RpcType, RpcRequest>
    {
        static Dictionary<RpcType, Type> ContentTypes = new Dictionary<RpcType, Type>
        {
            { RpcType.StartRelayProxy, typeof(StartRelayProxyRequest) },
            { RpcType.StartP2pProxy, typeof(StartP2pProxyRequest) },
            { RpcType.StartTcpProxy, typeof(StartTcpProxyRequest) },
            { RpcType.StopTcpProxy, typeof(StopTcpProxyRequest) },
        };

        public static byte[] Pack<T>(T content)
        {
            return Pack(ContentTypes.First(x => x.Value == typeof(T)).Key, content, null, null);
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
            { RpcType.StartRelayProxy, typeof(StartRelayProxyResponse) },
            { RpcType.StartP2pProxy, typeof(StartP2pProxyResponse) },
            { RpcType.StartTcpProxy, typeof(StartTcpProxyResponse) },
            { RpcType.StopTcpProxy, typeof(StopTcpProxyResponse) },
        };

        public static byte[] Pack<T>(RpcType type, T content)
        {
            return Pack(type, content, null, null);
        }

        public static RpcResponse Unpack(byte[] rpcData)
        {
            return Unpack(rpcData, type => ContentTypes[type]);
        }
    }
}
