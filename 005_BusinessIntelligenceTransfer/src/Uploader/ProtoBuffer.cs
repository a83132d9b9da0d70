using ProtoBuf;
using System;
using System.IO;

namespace BusinessIntelligenceTransfer.Uploader
{
    internal sealed class ProtoBuffer
    {
        static object Serializelocker = new object();
        static object Deserializelocker = new object();

        /// <summary>
        ///  serialize
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="record"></param>
        /// <returns></returns>
        internal static byte[] ProtoSerialize<T>(T record) where T : class
        {
            if (null == record)
            {
                return null;
            }
            try
            {
                lock (Serializelocker)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        ProtoBuf.Serializer.Serialize(ms, record);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        ///  deserialize
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <returns></returns>
        internal static T ProtoDeserialize<T>(byte[] data) where T : class
        {
            if (null == data)
                return default(T);
            try
            {
                lock (Deserializelocker)
                {
                    T r = default(T);
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        r = ProtoBuf.Serializer.Deserialize<T>(ms);
                    }
                    return r;
                }

            }
            catch (Exception) { }
            return default(T);
        }
    }
}
