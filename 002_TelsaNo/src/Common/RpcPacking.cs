using System;
using System.IO;
using ProtoBuf;

namespace BRIVERIA.Galteno.Common
{
    [ProtoContract]
    class RpcData<TType>
    {
        [ProtoMember(1)]
        public TType Type;

        [ProtoMember(2)]
        public byte[] ContentData;

        [ProtoMember(3)]
        public string ClientCusid;

        [ProtoMember(4)]
        public string ClientDeviceID;
    }

    public abstract class RpcMessage<TType, TSelf> where TSelf : RpcMessage<TType, TSelf>, new()
    {
        public TType Type { get; set; }

        public object Content { get; set; }

        public string ClientCusid { get; set; }

        public string ClientDeviceID { get; set; }

        protected static byte[] Pack<T>(TType type, T content, string cusid, string deviceID)
        {
            return Serialize(new RpcData<TType> { Type = type, ContentData = Serialize(content), ClientCusid = cusid, ClientDeviceID = deviceID });
        }

        protected static TSelf Unpack(byte[] rpcData, Func<TType, Type> contentType)
        {
            RpcData<TType> data = null;
            try
            {
                using (MemoryStream stream = new MemoryStream(rpcData))
                    data = Serializer.Deserialize<RpcData<TType>>(stream);

                using (MemoryStream stream = new MemoryStream(data.ContentData ?? new byte[0]))
                    return new TSelf { Type = data.Type, Content = Serializer.Deserialize(contentType(data.Type), stream), ClientCusid = data.ClientCusid, ClientDeviceID = data.ClientDeviceID };
            }
            catch (Exception ex)
            {
                GaltenoLog.LogCriticalStatic(ex, typeof(TSelf).Name, "Unpack() -> Error occurs. Type = " + (data == null ? "Unknown" : data.Type.ToString()));
                return null;
            }
        }

        static byte[] Serialize<T>(T content)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, content);
                return stream.ToArray();
            }
        }
    }
}
