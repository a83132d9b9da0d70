// Stand-in for the relay server's relaying: a request to relay/{link}/{key}/… reaches the in-proc handler the link's connector
// registered under {key}; two WebSockets at rconn_<ticket> (a ticket of CreateWebSocket, used once) whose tickets name each other
// are paired and their frames piped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RelayServer
{
    public partial class Server
    {
        class PairEnd
        {
            public string Ticket;
            public string Target;
            public WebSocket Socket;
            public readonly TaskCompletionSource<PairEnd> Partner = new TaskCompletionSource<PairEnd>();
        }

        static readonly List<PairEnd> Waiting = new List<PairEnd>();
        static readonly HashSet<string> Tickets = new HashSet<string>();

        // the handler's answer (statusCode, headers, body) to a request sent down the link's WebSocket
        public static async Task<JObject> Forward(string name, string url, IDictionary<string, string> headers, byte[] body)
        {
            if (name == null || !Links.TryGetValue(name, out var link) || link.Socket == null)
            {
                return null;
            }
            string requestId = Guid.NewGuid().ToString();
            var pending = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            link.Pending[requestId] = pending;
            await Send(link, new JObject
            {
                ["type"] = "request",
                ["requestId"] = requestId,
                ["url"] = url,
                ["headers"] = JObject.FromObject(headers),
                ["body"] = Convert.ToBase64String(body),
            });
            if (await Task.WhenAny(pending.Task, Task.Delay(RelayTimeout)) != pending.Task)
            {
                link.Pending.TryRemove(requestId, out _);
                return null;
            }
            var answer = await pending.Task;
            answer["headers"]["requestid"] = requestId;
            return answer;
        }

        static async Task Relay(HttpListenerContext context, string linkAndUrl)
        {
            int slash = linkAndUrl.IndexOf('/');
            var request = context.Request;
            var headers = request.Headers.AllKeys.Where(k => k != "Host" && k != "Content-Length").ToDictionary(k => k, k => request.Headers[k]);
            var body = new MemoryStream();
            await request.InputStream.CopyToAsync(body);
            var answer = slash < 0 ? null : await Forward(linkAndUrl.Remove(slash), linkAndUrl.Substring(slash + 1), headers, body.ToArray());
            if (answer == null)
            {
                Write(context.Response, 503, Encoding.UTF8.GetBytes($"no answer from [{linkAndUrl}]"), "text/plain");
                return;
            }
            var response = context.Response;
            foreach (var header in (JObject)answer["headers"] ?? new JObject())
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    response.ContentType = (string)header.Value;
                }
                else if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    response.Headers[header.Key] = (string)header.Value;
                }
            }
            Write(response, (int)answer["statusCode"], Convert.FromBase64String((string)answer["body"] ?? ""), response.ContentType);
        }

        // the first frame is the end's control message "0{cmd, ticketcode, target, role}"; later frames go to the partner as they are
        static async Task Pair(HttpListenerContext context, string ticket)
        {
            lock (Tickets)
            {
                if (!Tickets.Remove(ticket))
                {
                    Write(context.Response, 403, Encoding.UTF8.GetBytes($"ticket [{ticket}] was not issued or is used"), "text/plain");
                    return;
                }
            }
            string protocols = context.Request.Headers["Sec-WebSocket-Protocol"];
            var socket = (await context.AcceptWebSocketAsync(protocols?.Split(',')[0].Trim())).WebSocket;
            var (_, hello) = await Receive(socket);
            var end = new PairEnd { Ticket = ticket, Target = (string)JObject.Parse(Encoding.UTF8.GetString(hello, 1, hello.Length - 1))["target"] ?? "", Socket = socket };
            PairEnd other;
            lock (Waiting)
            {
                other = Waiting.FirstOrDefault(w => (end.Target != "" && w.Ticket == end.Target) || w.Target == ticket);
                if (other == null)
                {
                    Waiting.Add(end);
                }
                else
                {
                    Waiting.Remove(other);
                }
            }
            other?.Partner.TrySetResult(end);
            if (other == null)
            {
                await Task.WhenAny(end.Partner.Task, Task.Delay(RelayTimeout));
            }
            end.Partner.TrySetResult(other);
            var partner = await end.Partner.Task;
            if (partner == null)
            {
                lock (Waiting)
                {
                    Waiting.Remove(end);
                }
                socket.Abort();
                return;
            }
            try
            {
                while (true)
                {
                    var (type, data) = await Receive(socket);
                    if (type == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    await partner.Socket.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None);
                }
                await partner.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            }
            catch (Exception)
            {
                partner.Socket.Abort();
            }
        }
    }
}
