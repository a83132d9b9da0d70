using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;

namespace TelsaNo.Example
{
    // Streaming verbs: let an account stream the files under a folder, and play a file of the target device
    // (the player is the host's `chrome` on PATH), keeping the process up for <seconds> while it plays.
    static partial class Verbs
    {
        static int StreamShare(string dir, string cusid) => Core.Instance.FileManagerAddOrUpdateRuleByCusid(dir, (int)FileManagerRights.Get, true, cusid);

        static async Task Play(string file, int seconds)
        {
            await Core.Instance.PlayStreaming(file);
            await Task.Delay(seconds * 1000);
        }
    }
}
