using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BRIVERIA.Galteno
{
    public static class JsonSerializer
    {
        public static string ToJSON<T>(T obj)
        {
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, obj);
                    return Encoding.UTF8.GetString(stream.ToArray(), 0, (int)stream.Length);
                }
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        public static T DeserializeJSon<T>(string jsonString)
        {
            T result = default(T);
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
                result = (T)serializer.ReadObject(stream);
                return result;
            }
            catch(Exception)
            {
            }

            return result;
        }
    }
}
