// Stand-in for the relay server's ZA commands a device sends to a target device's file manager: CheckConnectionAlive (the target's
// link is connected) and AgentRequest (the request reaches the target link's "FileManager" handler, its answer is the command's data).
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RelayServer
{
    public partial class Server
    {
        static object ZaCheckConnectionAlive(Link caller, JObject request, byte[] content) =>
            new { IsAlive = Links.TryGetValue((string)Content(content)["LinkName"] ?? "", out var link) && link.Socket?.State == WebSocketState.Open };

        static async Task<object> ZaAgentRequest(Link caller, JObject request, byte[] content)
        {
            var answer = await Forward($"{request["userId"]}_{request["deviceId"]}", "FileManager", new Dictionary<string, string>(), content);
            return answer == null ? null : Convert.FromBase64String((string)answer["body"] ?? "");
        }
    }
}
