// Stands in for ASP.NET Web API SelfHost's HttpSelfHostServer: an HttpListener whose requests go through the Web API 5.2 HttpServer of the configuration.
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.SelfHost.Channels;

namespace System.Web.Http.SelfHost
{
    public sealed class HttpSelfHostServer : HttpServer
    {
        private readonly HttpSelfHostConfiguration _configuration;
        private readonly HttpMessageInvoker _invoker;
        private HttpBinding _binding;
        private HttpListener _listener;

        public HttpSelfHostServer(HttpSelfHostConfiguration configuration) : base(configuration)
        {
            _configuration = configuration;
            _invoker = new HttpMessageInvoker(this, false);
        }

        public Task OpenAsync()
        {
            _binding = new HttpBinding();
            _configuration.ConfigureBinding(_binding);
            var baseAddress = _configuration.BaseAddress;
            var scheme = _binding.Security.Mode == HttpBindingSecurityMode.Transport ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            _listener = new HttpListener();
            _listener.Prefixes.Add($"{scheme}://+:{baseAddress.Port}{baseAddress.AbsolutePath.TrimEnd('/')}/");
            _listener.Start();
            var listening = ListenAsync(_listener);
            return Task.FromResult(true);
        }

        public Task CloseAsync()
        {
            _listener?.Close();
            _listener = null;
            return Task.FromResult(true);
        }

        private async Task ListenAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                var serving = ServeAsync(context);
            }
        }

        private async Task ServeAsync(HttpListenerContext context)
        {
            var listenerResponse = context.Response;
            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url))
                {
                    if (context.Request.HasEntityBody)
                    {
                        request.Content = new StreamContent(context.Request.InputStream);
                    }
                    foreach (string name in context.Request.Headers)
                    {
                        var values = context.Request.Headers.GetValues(name);
                        if (!request.Headers.TryAddWithoutValidation(name, values))
                        {
                            request.Content?.Headers.TryAddWithoutValidation(name, values);
                        }
                    }
                    using (var response = await _invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                    {
                        listenerResponse.StatusCode = (int)response.StatusCode;
                        listenerResponse.StatusDescription = response.ReasonPhrase;
                        var content = response.Content;
                        if (content != null && content.Headers.ContentLength == null && _binding.TransferMode != TransferMode.StreamedResponse && _binding.TransferMode != TransferMode.Streamed)
                        {
                            await content.LoadIntoBufferAsync().ConfigureAwait(false);
                        }
                        var headers = content == null ? response.Headers : response.Headers.Concat(content.Headers);
                        foreach (var header in headers)
                        {
                            switch (header.Key.ToLowerInvariant())
                            {
                                case "content-length":
                                case "transfer-encoding":
                                case "keep-alive":
                                    break;
                                case "content-type":
                                    listenerResponse.ContentType = string.Join(", ", header.Value);
                                    break;
                                default:
                                    listenerResponse.Headers.Add(header.Key, string.Join(", ", header.Value));
                                    break;
                            }
                        }
                        var length = content?.Headers.ContentLength;
                        if (length.HasValue || content == null)
                        {
                            listenerResponse.ContentLength64 = length ?? 0;
                        }
                        else
                        {
                            listenerResponse.SendChunked = true;
                        }
                        if (content != null && request.Method != HttpMethod.Head)
                        {
                            await content.CopyToAsync(listenerResponse.OutputStream).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    listenerResponse.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                listenerResponse.Close();
            }
        }
    }
}
