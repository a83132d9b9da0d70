// Stands in for Thinktecture.Relay's RelayServerConnector as BRIVERIA extended it: HTTP calls to the relay server (register, login, ZA commands,
// pairing, relayed GET/POST) and a WebSocket on which the server pushes messages and relayed requests for the in-proc handlers registered by key.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using ZACommandWrapper;
using ZACommandWrapper.Connectivity;

namespace Thinktecture.Relay.OnPremiseConnector
{
    public class RelayServerConnector : IRelayServerConnector
    {
        private static readonly Random _random = new Random();
        private readonly ConcurrentDictionary<string, Type> _handlers = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly Uri _relayServer;
        private readonly HttpClient _client;
        private readonly HttpClient _clientWithoutTimeout;
        private readonly string _version;
        private string _userName;
        private string _password;
        private string _userInfo = "{}";
        private string _vcode;
        private string _cusid;
        private Func<bool> _powerAction;
        private ClientWebSocket _webSocket;
        private CancellationTokenSource _cts;

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler OnMessageArrived;

        public string RelayedRequestHeader { get; set; }

        public RelayServerConnector(Assembly versionAssembly, string userName, SecureString password, Uri relayServer, int requestTimeout = 10, int tokenRefreshWindow = 5, IServiceProvider serviceProvider = null)
        {
            _version = versionAssembly?.GetName().Version?.ToString();
            _userName = userName;
            _password = new NetworkCredential(string.Empty, password).Password;
            _relayServer = relayServer;
            _client = new HttpClient { BaseAddress = relayServer, Timeout = TimeSpan.FromSeconds(requestTimeout) };
            _clientWithoutTimeout = new HttpClient { BaseAddress = relayServer, Timeout = Timeout.InfiniteTimeSpan };
        }

        public static bool RegisterBRIVERIAUserInfoWithoutToken(string userInfo, Uri relayServer)
        {
            using (var client = new HttpClient())
            using (var response = client.PostAsync(new Uri(relayServer, "register"), Json(userInfo)).GetAwaiter().GetResult())
            {
                return response.IsSuccessStatusCode;
            }
        }

        public void RegisterOnPremiseTarget(string key, Type handlerType) => _handlers[key] = handlerType;

        public void RegisterBRIVERIAUserInfo(string userInfo) => _userInfo = userInfo;

        public void RegisterBRIVERIAUserPowerAction(Func<bool> powerAction) => _powerAction = powerAction;

        public void SetLoginUserInfo(string userName, string password)
        {
            _userName = userName;
            _password = password;
        }

        public void SetVcode(string code) => _vcode = code;

        public void ZASetCusid(string cusid) => _cusid = cusid;

        public TimeSpan GetRandomWaitTime()
        {
            lock (_random)
            {
                return TimeSpan.FromSeconds(_random.Next(2, 31));
            }
        }

        public async Task ConnectAsyncWithLogin(bool retry)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await ConnectAsync().ConfigureAwait(false);
                    return;
                }
                catch (Exception) when (retry && attempt < 3)
                {
                    await Task.Delay(GetRandomWaitTime()).ConfigureAwait(false);
                }
            }
        }

        private async Task ConnectAsync()
        {
            var login = JObject.Parse(_userInfo);
            login["link"] = _userName;
            login["password"] = _password;
            login["version"] = _version;
            login["resume"] = _powerAction?.Invoke() ?? false;
            if (_vcode != null)
            {
                login["code"] = _vcode;
                _vcode = null;
            }
            string loginResponse;
            using (var response = await _client.PostAsync("login", Json(login.ToString(Formatting.None))).ConfigureAwait(false))
            {
                loginResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"Login of link [{_userName}] failed with [{(int)response.StatusCode}]: {loginResponse}");
                }
            }
            Close();
            var cts = new CancellationTokenSource();
            var webSocket = new ClientWebSocket();
            var uri = new UriBuilder(new Uri(_relayServer, "connect?link=" + Uri.EscapeDataString(_userName))) { Scheme = _relayServer.Scheme == "https" ? "wss" : "ws" };
            await webSocket.ConnectAsync(uri.Uri, cts.Token).ConfigureAwait(false);
            _webSocket = webSocket;
            _cts = cts;
            Connected?.Invoke(loginResponse, EventArgs.Empty);
            var receiving = ReceiveAsync(webSocket, cts.Token);
        }

        public void Disconnect()
        {
            if (_webSocket == null)
            {
                return;
            }
            Close();
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        private void Close()
        {
            var webSocket = _webSocket;
            _webSocket = null;
            if (webSocket == null)
            {
                return;
            }
            try
            {
                webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(1000);
            }
            catch (Exception)
            {
            }
            _cts.Cancel();
            webSocket.Dispose();
        }

        private async Task ReceiveAsync(ClientWebSocket webSocket, CancellationToken token)
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (_webSocket == webSocket)
                        {
                            _webSocket = null;
                            Disconnected?.Invoke(this, EventArgs.Empty);
                        }
                        return;
                    }
                    var frame = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    if ((string)frame["type"] == "request")
                    {
                        var answering = AnswerAsync(webSocket, frame, token);
                    }
                    else
                    {
                        OnMessageArrived?.Invoke((string)frame["text"], EventArgs.Empty);
                    }
                }
            }
            catch (Exception)
            {
                if (!token.IsCancellationRequested)
                {
                    OnMessageArrived?.Invoke("RelayServerConnectionOnCloseEvent", EventArgs.Empty);
                }
            }
        }

        private async Task AnswerAsync(ClientWebSocket webSocket, JObject frame, CancellationToken token)
        {
            var body = (string)frame["body"];
            var response = await ProcessRequestAsync(
                (string)frame["url"],
                frame["headers"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>(),
                body == null ? new byte[0] : Convert.FromBase64String(body),
                token).ConfigureAwait(false);
            var content = new MemoryStream();
            if (response.Stream != null)
            {
                using (response.Stream)
                {
                    await response.Stream.CopyToAsync(content).ConfigureAwait(false);
                }
            }
            var answer = new JObject
            {
                ["type"] = "response",
                ["requestId"] = frame["requestId"],
                ["statusCode"] = (int)response.StatusCode,
                ["headers"] = JObject.FromObject(response.HttpHeaders ?? new Dictionary<string, string>()),
                ["body"] = Convert.ToBase64String(content.ToArray()),
            };
            await _sendLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                await webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(answer.ToString(Formatting.None))), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        // url is the relayed path after "relay/{link}/", its first segment the key the handler was registered under
        private async Task<IOnPremiseTargetResponse> ProcessRequestAsync(string url, IDictionary<string, string> headers, byte[] body, CancellationToken token)
        {
            var response = new OnPremiseTargetResponse();
            Type handlerType;
            if (!_handlers.TryGetValue(url.Split('/', '?')[0], out handlerType))
            {
                response.StatusCode = HttpStatusCode.NotFound;
                return response;
            }
            var httpHeaders = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
            httpHeaders["Content-Length"] = body.Length.ToString();
            if (!string.IsNullOrEmpty(RelayedRequestHeader))
            {
                httpHeaders[RelayedRequestHeader] = "true";
            }
            var request = new OnPremiseTargetRequest { Url = url, HttpHeaders = httpHeaders, Stream = new MemoryStream(body) };
            try
            {
                var handler = (IOnPremiseInProcHandler)Activator.CreateInstance(handlerType, true);
                await handler.ProcessRequest(request, response, token, new OnPremiseTargetRequestContext()).ConfigureAwait(false);
            }
            catch (Exception)
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
            }
            return response;
        }

        public async Task<ProtocolResult> SendZACommand(ReqCommand command, string userId, string deviceId, byte[] content, string reserved1 = "", string reserved2 = "")
        {
            var request = new JObject
            {
                ["cmd"] = command.ToString(),
                ["link"] = _userName,
                ["cusid"] = _cusid,
                ["userId"] = userId,
                ["deviceId"] = deviceId,
                ["content"] = content == null ? null : Convert.ToBase64String(content),
            };
            using (var response = await _client.PostAsync("zacommand", Json(request.ToString(Formatting.None))).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var answer = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                var data = (string)answer["data"];
                return new ProtocolResult
                {
                    ReturnCode = (ProtocolErrorCode)(int)answer["returnCode"],
                    ResponseString = (string)answer["response"],
                    DataContent = data == null ? null : Convert.FromBase64String(data),
                };
            }
        }

        public string PairNewDevice(bool genCode)
        {
            var request = new JObject { ["link"] = _userName, ["cusid"] = _cusid, ["genCode"] = genCode };
            using (var response = _client.PostAsync("pair", Json(request.ToString(Formatting.None))).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }

        public Task<HttpResponseMessage> Get(string relativeUrl, Action<HttpRequestHeaders> setHeaders, CancellationToken cancellationToken)
        {
            return SendAsync(_client, HttpMethod.Get, relativeUrl, setHeaders, null, cancellationToken);
        }

        public Task<HttpResponseMessage> PostWithoutTimeout(string relativeUrl, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken)
        {
            return SendAsync(_clientWithoutTimeout, HttpMethod.Post, relativeUrl, setHeaders, content, cancellationToken);
        }

        private static Task<HttpResponseMessage> SendAsync(HttpClient client, HttpMethod method, string relativeUrl, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, relativeUrl) { Content = content };
            setHeaders?.Invoke(request.Headers);
            return client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }

        private static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");
    }
}
