using System.Linq;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.Binding
{
    public class PairDeviceBindingProcHandler : RequestBodyProcHandler
    {
        protected override void Forward(string body, IOnPremiseTargetRequest request)
        {
            Core.Instance.PairDeviceBindingNotification(body, (request.Url ?? string.Empty).Split('?')[0].Trim('/').Split('/').Last());
        }
    }
}
