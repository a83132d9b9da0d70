// Stand-in for the relay server's WebSocket ticket, device liveness and Streaming ZA commands: a Streaming request reaches the target link's "Streaming" handler.
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RelayServer
{
    public partial class Server
    {
        static object ZaCreateWebSocket(Link caller, JObject request, byte[] content) =>
            new { result = 0, Ticket = Guid.NewGuid().ToString("N"), ExtensionData = Guid.NewGuid().ToString("N") };

        static object ZaCheckConnectionAlive(Link caller, JObject request, byte[] content) =>
            new { IsAlive = Links.TryGetValue((string)Content(content)["LinkName"] ?? "", out var link) && link.Socket?.State == WebSocketState.Open };

        static async Task<object> ZaStreaming(Link caller, JObject request, byte[] content)
        {
            var answer = await Forward($"{request["userId"]}_{request["deviceId"]}", "Streaming", new Dictionary<string, string>(), content);
            return answer == null ? null : Convert.FromBase64String((string)answer["body"] ?? "");
        }
    }
}
