using System.Text;
using Newtonsoft.Json;

namespace ZACommandWrapper.Connectivity
{
    public static class ZAJsonSerializer
    {
        public static string ToJSON<T>(T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T DeserializeJSon<T>(string jsonString)
        {
            return JsonConvert.DeserializeObject<T>(jsonString);
        }

        public static byte[] ToJSONbin<T>(T obj)
        {
            return Encoding.UTF8.GetBytes(ToJSON(obj));
        }

        public static T DeserializeJSonbin<T>(byte[] jsonBin)
        {
            return DeserializeJSon<T>(Encoding.UTF8.GetString(jsonBin));
        }
    }
}
