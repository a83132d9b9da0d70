using System;
using System.Linq;
using System.IO;
using System.IO.Compression;

namespace BusinessIntelligence.ProtoBuf
{
    /// <summary>
    /// Little note, ProtobufSerializer PBSerialize function will return zero length array
    /// when failed to serialize (because the stream.ToArray()) the original
    /// PBDeserialize will return null if deserialize failed.
    /// Changed PBSerialize returned to null
    /// </summary>
    internal class ProtobufSerializer
    {
        private static object SerializeLock = new object();
        private static object DeserializeLock = new object();

        internal static byte[] PBSerialize<T>(T record) where T : class
        {
            // Both methods return null instead of throwing, for null input and for any serializer
            // failure alike. Callers cannot tell the two cases apart.
            if (record == null) { return null; }

            try
            {
                // There is one lock per direction. Serializations never overlap each other, but
                // one may run alongside a deserialization.
                lock (SerializeLock)
                {
                    ///Serialize opject data into stream
                    using (MemoryStream ms = new MemoryStream())
                    {
                        global::ProtoBuf.Serializer.Serialize<T>(ms, record);
                        return ms.ToArray();
                    }
                }
            }
            catch { }

            return null;
        }

        internal static T PBDeserialize<T>(byte[] data) where T : class
        {
            // A null array gives null. Any exception from the serializer is swallowed and also
            // gives null.
            if (data == null) { return null; }

            try
            {
                lock (DeserializeLock)
                {
                    T result = null;
                    //Deserialize stream back to object
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        result = global::ProtoBuf.Serializer.Deserialize<T>(ms);
                    }
                    return result;
                }
            }
            catch (Exception)
            {

            }
            return null;
        }
    }
}
