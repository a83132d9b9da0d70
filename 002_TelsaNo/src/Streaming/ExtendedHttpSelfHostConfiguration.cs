/*
 * Self-host configuration that streams response bodies instead of buffering them. It also forces
 * HTTPS transport security and requires clients to present a certificate.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web.Http.SelfHost;
using System.Web.Http.SelfHost.Channels;

namespace BRIVERIA.Galteno.Streaming
{
    internal class ExtendedHttpSelfHostConfiguration : HttpSelfHostConfiguration
    {
        public ExtendedHttpSelfHostConfiguration(string baseAddress) : base(baseAddress)
        {
            // StreamedResponse allows large media bodies to be written without holding the whole
            // file in memory.
            TransferMode = TransferMode.StreamedResponse;
        }

        protected override BindingParameterCollection OnConfigureBinding(HttpBinding httpBinding)
        {
            httpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            httpBinding.Security.Mode = HttpBindingSecurityMode.Transport;
            return base.OnConfigureBinding(httpBinding);
        }
    }
}
