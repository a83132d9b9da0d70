using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno
{
    public abstract class RequestBodyProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            LogDebug($"[ProcessRequest] {GetType().Name} [{request.Url}] ----->");
            using (var reader = new StreamReader(request.Stream, Encoding.UTF8))
            {
                Forward(await reader.ReadToEndAsync(), request);
            }
            response.StatusCode = HttpStatusCode.OK;
            response.Stream = new MemoryStream();
        }

        protected abstract void Forward(string body, IOnPremiseTargetRequest request);
    }
}
