using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.MappingReq
{
    public class MappingReqProcHandler : RequestBodyProcHandler
    {
        protected override void Forward(string body, IOnPremiseTargetRequest request)
        {
            Core.Instance.MappingNotification(body);
        }
    }
}
