// Stands in for Thinktecture.Relay's in-proc handler contract and the connector interface its transfer clients use.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace Thinktecture.Relay.OnPremiseConnector
{
    public interface IOnPremiseInProcHandler
    {
        Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx);
    }

    public interface IRelayServerConnector
    {
        Task<HttpResponseMessage> Get(string relativeUrl, Action<HttpRequestHeaders> setHeaders, CancellationToken cancellationToken);
        Task<HttpResponseMessage> PostWithoutTimeout(string relativeUrl, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken);
    }
}
