// Stand-in for the product's relay server: links register and log in, each connector keeps a WebSocket (connect?link=)
// on which the server pushes messages and relayed requests (relay/{link}/…); ZA commands; WebSocket relay pairs (rconn_<ticket>).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RelayServer
{
    public partial class Server
    {
        public class Link
        {
            public string Name;
            public JObject Registration;
            public JObject Login;
            public WebSocket Socket;
            public readonly JObject Info = new JObject();
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
            public readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> Pending = new ConcurrentDictionary<string, TaskCompletionSource<JObject>>();
        }

        static readonly ConcurrentDictionary<string, Link> Links = new ConcurrentDictionary<string, Link>();
        static readonly TimeSpan RelayTimeout = TimeSpan.FromSeconds(100);

        // RelayServer [port [address]]: serves http://<address, 127.0.0.1 when none is given>:<port>/ (a free port when none or 0 is given) and prints that URL first
        public static void Main(string[] args)
        {
            int port = args.Length > 0 && args[0] != "0" ? int.Parse(args[0]) : FreePort();
            string host = args.Length > 1 ? args[1] : "127.0.0.1";
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://{host}:{port}/");
            listener.Start();
            Console.WriteLine($"http://{host}:{port}/");
            while (true)
            {
                var context = listener.GetContext();
                _ = Task.Run(() => Serve(context));
            }
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static async Task Serve(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath.TrimStart('/');
            string link = request.QueryString["link"];
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
            try
            {
                if (request.IsWebSocketRequest && path.StartsWith("rconn_"))
                {
                    await Pair(context, path.Substring("rconn_".Length));
                    return;
                }
                if (request.IsWebSocketRequest && path == "connect")
                {
                    await Connect(context, link);
                    return;
                }
                if (path.StartsWith("relay/"))
                {
                    await Relay(context, path.Substring("relay/".Length) + request.Url.Query);
                    return;
                }
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                if (path == "pair")
                {
                    Write(context.Response, 200, Encoding.UTF8.GetBytes(PairCode(JObject.Parse(body))), "text/plain");
                    return;
                }
                var (status, answer) = path switch
                {
                    "register" => Register(JObject.Parse(body)),
                    "login" => Login(JObject.Parse(body)),
                    "zacommand" => await ZaCommand(JObject.Parse(body)),
                    "message" => await Push(link, new JObject { ["type"] = "message", ["text"] = body }),
                    "disconnect" => await Disconnect(link),
                    "status" => Links.TryGetValue(link ?? "", out var l) ? (200, Status(l)) : (404, new JObject { ["error"] = $"no link {link}" }),
                    _ => (404, new JObject { ["error"] = $"no {path}" }),
                };
                Write(context.Response, status, Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)), "application/json");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                try
                {
                    Write(context.Response, 500, Encoding.UTF8.GetBytes(ex.Message), "text/plain");
                }
                catch (Exception)
                {
                }
            }
        }

        static void Write(HttpListenerResponse response, int status, byte[] body, string contentType)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        // the account service names a device's link <cusid>_<uuid>
        static (int, JObject) Register(JObject userInfo)
        {
            if (string.IsNullOrEmpty((string)userInfo["cusid"]))
            {
                return (400, new JObject { ["error"] = "cusid is required" });
            }
            string name = $"{userInfo["cusid"]}_{userInfo["uuid"]}";
            Links.GetOrAdd(name, n => new Link { Name = n }).Registration = userInfo;
            return (200, new JObject { ["linkName"] = name });
        }

        static (int, JObject) Login(JObject login)
        {
            string name = (string)login["link"];
            if (name == null || !Links.TryGetValue(name, out var link) || link.Registration == null)
            {
                return (401, new JObject { ["error"] = $"link [{name}] is not registered" });
            }
            link.Login = login;
            PairWithCode(name, (string)login["code"]);
            return (200, new JObject { ["result"] = 0, ["linkName"] = name, ["autoLogoutDuration"] = -1 });
        }

        static JObject Status(Link link)
        {
            var status = (JObject)link.Info.DeepClone();
            status["registration"] = link.Registration;
            status["login"] = link.Login;
            status["connected"] = link.Socket?.State == WebSocketState.Open;
            return status;
        }

        static async Task Connect(HttpListenerContext context, string name)
        {
            if (name == null || !Links.TryGetValue(name, out var link) || link.Login == null)
            {
                Write(context.Response, 403, Encoding.UTF8.GetBytes($"link [{name}] is not logged in"), "text/plain");
                return;
            }
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            link.Socket = socket;
            try
            {
                while (true)
                {
                    var (type, data) = await Receive(socket);
                    if (type == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    var frame = JObject.Parse(Encoding.UTF8.GetString(data));
                    if ((string)frame["type"] == "response" && link.Pending.TryRemove((string)frame["requestId"], out var pending))
                    {
                        pending.TrySetResult(frame);
                    }
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (link.Socket == socket)
                {
                    link.Socket = null;
                }
                foreach (var pending in link.Pending.Values)
                {
                    pending.TrySetCanceled();
                }
            }
        }

        static async Task<(WebSocketMessageType, byte[])> Receive(WebSocket socket)
        {
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return (result.MessageType, message.ToArray());
        }

        public static async Task Send(Link link, JObject frame)
        {
            var socket = link.Socket ?? throw new InvalidOperationException($"link [{link.Name}] is not connected");
            await link.SendLock.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame.ToString(Formatting.None))), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                link.SendLock.Release();
            }
        }

        static async Task<(int, JObject)> Push(string name, JObject frame)
        {
            if (name == null || !Links.TryGetValue(name, out var link) || link.Socket == null)
            {
                return (404, new JObject { ["error"] = $"link [{name}] is not connected" });
            }
            await Send(link, frame);
            return (200, new JObject());
        }

        static async Task<(int, JObject)> Disconnect(string name)
        {
            var socket = name != null && Links.TryGetValue(name, out var link) ? link.Socket : null;
            if (socket == null)
            {
                return (404, new JObject { ["error"] = $"link [{name}] is not connected" });
            }
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed by the server", CancellationToken.None);
            return (200, new JObject());
        }
    }
}
