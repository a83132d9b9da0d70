// Stand-in for the relay server's ZA command AgentRequest, a device's file manager request to a target device: it reaches
// the target link's "FileManager" handler and the handler's answer is the command's data.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RelayServer
{
    public partial class Server
    {
        static Task<object> ZaAgentRequest(Link caller, JObject request, byte[] content) => ToHandler(request, "FileManager", content);

        // the command's content to the target link's handler under <key>; the handler's answer is the command's data
        static async Task<object> ToHandler(JObject request, string key, byte[] content)
        {
            var answer = await Forward(TargetLink(request), key, new Dictionary<string, string>(), content);
            return answer == null ? null : Convert.FromBase64String((string)answer["body"] ?? "");
        }
    }
}
