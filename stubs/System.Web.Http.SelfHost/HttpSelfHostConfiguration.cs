// Stands in for ASP.NET Web API SelfHost's HttpSelfHostConfiguration: a Web API 5.2 configuration with the base address and transport settings.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web.Http.SelfHost.Channels;

namespace System.Web.Http.SelfHost
{
    public class HttpSelfHostConfiguration : HttpConfiguration
    {
        public HttpSelfHostConfiguration(string baseAddress)
        {
            BaseAddress = new Uri(baseAddress);
        }

        public Uri BaseAddress { get; }

        public TransferMode TransferMode { get; set; }

        internal void ConfigureBinding(HttpBinding httpBinding) => OnConfigureBinding(httpBinding);

        protected virtual BindingParameterCollection OnConfigureBinding(HttpBinding httpBinding)
        {
            if (BaseAddress.Scheme == Uri.UriSchemeHttps)
            {
                httpBinding.Security.Mode = HttpBindingSecurityMode.Transport;
            }
            httpBinding.TransferMode = TransferMode;
            return new BindingParameterCollection();
        }
    }
}
