// Stand-in for the relay server's device commands: binding codes, mapping, pairing codes, QR tickets, notifications
// passed on to the target device, wake-on-LAN configuration and bookkeeping, signaling and P2P records.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RelayServer
{
    public partial class Server
    {
        static readonly ConcurrentDictionary<string, string> BindingCodes = new ConcurrentDictionary<string, string>();

        static readonly ConcurrentDictionary<string, string> PairCodes = new ConcurrentDictionary<string, string>();

        // PairNewDevice: a code another device logs in with to pair with this one (genCode), or none
        static string PairCode(JObject request)
        {
            foreach (var old in PairCodes.Where(p => p.Value == (string)request["link"]).ToList())
            {
                PairCodes.TryRemove(old.Key, out _);
            }
            if (!(bool)request["genCode"])
            {
                return string.Empty;
            }
            string code = new Random().Next(100000, 1000000).ToString();
            PairCodes[code] = (string)request["link"];
            return code;
        }

        // a login with a pairing code tells the code's device, once it is connected (anew, when it is the device logging in), which link paired with it
        static void PairWithCode(string name, string code)
        {
            if (code != null && PairCodes.TryRemove(code, out string owner))
            {
                var stale = owner == name ? Links[owner].Socket : null;
                _ = Task.Run(async () =>
                {
                    for (int i = 0; i < 100 && !(Links.TryGetValue(owner, out var link) && link.Socket != stale && link.Socket?.State == System.Net.WebSockets.WebSocketState.Open); i++)
                    {
                        await Task.Delay(100);
                    }
                    await Forward(owner, "PairNewDevice", new Dictionary<string, string>(), Encoding.UTF8.GetBytes(new JObject { ["link"] = name, ["code"] = code }.ToString()));
                });
            }
        }

        static object ZaBinding(Link caller, JObject request, byte[] content)
        {
            var binding = Content(content);
            string code = new Random().Next(100000, 1000000).ToString();
            BindingCodes[code] = caller.Name;
            caller.Info["binding"] = binding;
            Guid uuid = (Guid)binding["Uuid"];
            return new { Result = 0, Uuid = uuid == Guid.Empty ? Guid.NewGuid() : uuid, VerificationCode = code };
        }

        static object ZaQueryBindInfo(Link caller, JObject request, byte[] content)
        {
            return new { Result = BindingCodes.ContainsKey((string)Content(content)["VerificationCode"] ?? "") ? 0 : 1 };
        }

        static object ZaMapping(Link caller, JObject request, byte[] content)
        {
            caller.Info["mapping"] = Content(content);
            return new { Result = 0 };
        }

        static async Task<object> ZaSendNotification(Link caller, JObject request, byte[] content)
        {
            var notification = Content(content);
            var answer = await Forward((string)notification["LinkName"], "SendNotification", new Dictionary<string, string>(), Encoding.UTF8.GetBytes((string)notification["Content"] ?? ""));
            return new { Result = answer != null && (int)answer["statusCode"] == 200 ? 0 : 1 };
        }

        // a QR ticket for the link, written as the file asked for through the device's "upload/qrcodefile" (one multipart part,
        // closed by a delimiter as long as the handler takes it: the first two header lines without the second one's CR LF)
        static async Task<object> ZaQRCodeGetTicket(Link caller, JObject request, byte[] content)
        {
            var qr = Content(content);
            string boundary = Guid.NewGuid().ToString("N");
            string head = $"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{qr["FileName"]}\"\r\nContent-Type: text/plain\r\n\r\n";
            string ticket = new JObject { ["ticket"] = Guid.NewGuid().ToString("N"), ["link"] = qr["LinkName"], ["type"] = qr["Type"] }.ToString(Newtonsoft.Json.Formatting.None);
            var body = Encoding.UTF8.GetBytes(head + ticket + $"\r\n--{boundary}".PadRight(head.IndexOf('\r', boundary.Length + 4), '-'));
            var headers = new Dictionary<string, string> { ["tofolder"] = Uri.EscapeDataString((string)qr["SavedPath"]), ["filesize"] = body.Length.ToString() };
            var answer = await Forward((string)qr["LinkName"], "upload/qrcodefile", headers, body);
            return answer == null || (int)answer["statusCode"] != 200 ? null : new { };
        }

        // wake-on-LAN in S3 (ClientCapability.WakeOnLan) is granted when the device lists a wake-capable card
        static object ZaWOWConfig(Link caller, JObject request, byte[] content)
        {
            var config = Content(content);
            caller.Info["wowConfig"] = config;
            return new { result = 0, WOWCapability = string.IsNullOrEmpty((string)config["CardList"]) ? 0 : 0x02 };
        }

        static object ZaWOWWake(Link caller, JObject request, byte[] content)
        {
            var wake = Content(content);
            if (!Links.TryGetValue((string)wake["LinkName"] ?? "", out var target) || target.Registration == null)
            {
                return null;
            }
            target.Info["wowWake"] = new JObject { ["group_id"] = wake["UniqueId"], ["caller_linkid"] = caller.Name };
            return new { result = 0 };
        }

        // kOK when one of the device's wake records answers the wake sent to it
        static object ZaWOWVerify(Link caller, JObject request, byte[] content)
        {
            var verify = Content(content);
            var records = JArray.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)verify["Record"])));
            var wake = Links.TryGetValue((string)verify["LinkName"] ?? "", out var link) ? link.Info["wowWake"] : null;
            bool verified = wake != null && records.Any(r => (string)JObject.Parse((string)r)["group_id"] == (string)wake["group_id"]);
            return new { result = verified ? 0 : 1 };
        }

        static object ZaSignalingInfo(Link caller, JObject request, byte[] content)
        {
            caller.Info["signalingInfo"] = Content(content);
            return new { result = 0 };
        }

        static object ZaP2pApplicationInfo(Link caller, JObject request, byte[] content)
        {
            caller.Info["p2pApplicationInfo"] = Content(content);
            return new { result = 0 };
        }
    }
}
