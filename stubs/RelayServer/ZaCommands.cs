// Stand-in for the relay server's ZA commands: each ReqCommand <Cmd> is answered by a method Za<Cmd>(caller, request, content)
// that returns the response object (sent as JSON) or raw bytes; null or no method answers with a failed return code.
using System;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RelayServer
{
    public partial class Server
    {
        static async Task<(int, JObject)> ZaCommand(JObject request)
        {
            string name = (string)request["link"], cmd = (string)request["cmd"];
            if (name == null || !Links.TryGetValue(name, out var caller) || caller.Login == null)
            {
                return (401, new JObject { ["error"] = $"link [{name}] is not logged in" });
            }
            string content = (string)request["content"];
            var method = typeof(Server).GetMethod("Za" + cmd, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            object data = method == null ? null : method.Invoke(null, new object[] { caller, request, content == null ? null : Convert.FromBase64String(content) });
            if (data is Task<object> pending)
            {
                data = await pending;
            }
            if (data == null)
            {
                return (200, new JObject { ["returnCode"] = 1, ["response"] = $"{cmd} failed" });
            }
            var bytes = data as byte[] ?? System.Text.Encoding.UTF8.GetBytes(JToken.FromObject(data).ToString(Newtonsoft.Json.Formatting.None));
            return (200, new JObject { ["returnCode"] = 0, ["response"] = $"{cmd} done", ["data"] = Convert.ToBase64String(bytes) });
        }

        static JObject Content(byte[] content) => JObject.Parse(System.Text.Encoding.UTF8.GetString(content));

        // the link of the device a command names by its identity (userId = cusid, deviceId = uuid)
        public static string TargetLink(JObject request) => $"{request["userId"]}_{request["deviceId"]}";

        static object ZaCheckConnectionAlive(Link caller, JObject request, byte[] content)
        {
            return new { IsAlive = Links.TryGetValue((string)Content(content)["LinkName"] ?? "", out var target) && target.Socket?.State == System.Net.WebSockets.WebSocketState.Open };
        }

        static object ZaSetCapability(Link caller, JObject request, byte[] content)
        {
            caller.Info["capability"] = Content(content)["Capability"];
            return new { result = 0 };
        }

        // a WebSocket relay ticket (rconn_<ticket>) for one connection; the extension data is what the client makes its ticket code from
        static object ZaCreateWebSocket(Link caller, JObject request, byte[] content)
        {
            string ticket = Guid.NewGuid().ToString("N");
            lock (Tickets)
            {
                Tickets.Add(ticket);
            }
            return new { result = 0, Ticket = ticket, ExtensionData = Guid.NewGuid().ToString("N") };
        }

        static object ZaLogout(Link caller, JObject request, byte[] content)
        {
            caller.Login = null;
            caller.Info["loggedOut"] = (string)Content(content)["LinkName"];
            return new { result = 0 };
        }
    }
}
