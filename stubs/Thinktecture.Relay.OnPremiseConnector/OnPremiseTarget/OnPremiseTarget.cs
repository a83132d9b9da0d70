// Stands in for Thinktecture.Relay's on-premise target request/response types that a relayed request is handed to an in-proc handler with.
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
    public interface IOnPremiseTargetRequest
    {
        string Url { get; }
        IReadOnlyDictionary<string, string> HttpHeaders { get; }
        Stream Stream { get; }
    }

    public interface IOnPremiseTargetResponse
    {
        HttpStatusCode StatusCode { get; set; }
        IDictionary<string, string> HttpHeaders { get; set; }
        Stream Stream { get; set; }
    }

    public class OnPremiseTargetRequestContext
    {
    }

    internal class OnPremiseTargetRequest : IOnPremiseTargetRequest
    {
        public string Url { get; set; }
        public IReadOnlyDictionary<string, string> HttpHeaders { get; set; }
        public Stream Stream { get; set; }
    }

    internal class OnPremiseTargetResponse : IOnPremiseTargetResponse
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public IDictionary<string, string> HttpHeaders { get; set; } = new Dictionary<string, string>();
        public Stream Stream { get; set; }
    }
}
