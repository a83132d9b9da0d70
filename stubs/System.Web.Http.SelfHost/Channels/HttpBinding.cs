// Stands in for ASP.NET Web API SelfHost's HttpBinding: the transport settings the self-host server listens with.
using System.ServiceModel;

namespace System.Web.Http.SelfHost.Channels
{
    public enum HttpBindingSecurityMode
    {
        None,
        Transport,
        TransportCredentialOnly,
    }

    public class HttpBindingSecurity
    {
        public HttpBindingSecurityMode Mode { get; set; }
        public HttpTransportSecurity Transport { get; } = new HttpTransportSecurity();
    }

    public class HttpBinding
    {
        public HttpBindingSecurity Security { get; } = new HttpBindingSecurity();
        public TransferMode TransferMode { get; set; }
    }
}
