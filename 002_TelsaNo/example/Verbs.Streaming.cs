// Example host of 002_TelsaNo: does the absent front-end agent's part, one verb per Core job.
using System.Threading.Tasks;
using BRIVERIA.Galteno;

namespace TelsaNo.Example
{
    // Streaming verb: play a file of the target device (the player is the host's `chrome` on PATH).
    static partial class Verbs
    {
        static Task Play(string file) => Core.Instance.PlayStreaming(file);
    }
}
