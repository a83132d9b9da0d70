// Stand-in for the relay server's Streaming ZA command: the request reaches the target link's "Streaming" handler and its answer is returned.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RelayServer
{
    public partial class Server
    {
        static async Task<object> ZaStreaming(Link caller, JObject request, byte[] content)
        {
            var answer = await Forward(TargetLink(request), "Streaming", new Dictionary<string, string>(), content);
            return answer == null ? null : Convert.FromBase64String((string)answer["body"] ?? "");
        }
    }
}
