// Stand-in for the relay server's Streaming ZA command: the request reaches the target link's "Streaming" handler and its answer is returned.
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RelayServer
{
    public partial class Server
    {
        static Task<object> ZaStreaming(Link caller, JObject request, byte[] content) => ToHandler(request, "Streaming", content);
    }
}
