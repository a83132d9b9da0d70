// Example host of 002_TelsaNo: does the absent front-end agent's part, one verb per Core job.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using Newtonsoft.Json;

namespace TelsaNo.Example
{
    // FileManager requests sent through Core to the target device (checkalive), and the progress of relay transfers
    static class Files
    {
        public static async Task<object> Fm<T>(T content) => RpcResponse.Unpack(await Core.Instance.FileManagerRequestAsync(RpcRequest.Pack(content, Core.Instance.Cusid, Core.Instance.DeviceID)))?.Content;

        public static IProgress<IProgressInfo> Printer() => new Progress<IProgressInfo>(p => Console.WriteLine($"  {p.state} {p.percentage}%"));
    }

    // File manager, relay transfer and rule verbs
    static partial class Verbs
    {
        static async Task<string> Navigate(string dir, OrderType order, int limit, int offset)
        {
            var result = (NavigateResult)await Files.Fm(new NavigateRequest { DirectoryPath = dir, Order = order, Limit = limit, Offset = offset });
            return $"{result.Result} {result.PathItemsContainer?.TotalCount}: " + string.Join(" ", result.PathItemsContainer?.PathItems?.Select(x => x.Name + (x.IsDirectory ? "/" : $"({x.Size})")) ?? new string[0]);
        }

        static async Task<FileManagerResult> NewFolder(string dir, string name) => (FileManagerResult)await Files.Fm(new CreateFolderRequest { DirectoryPath = dir, FolderName = name });

        static async Task<FileManagerResult> Rename(string path, string newName) => (FileManagerResult)await Files.Fm(new RenameRequest { ItemPath = path, NewName = newName });

        static async Task<FileManagerResult> Copy(string paths, string dir) => (FileManagerResult)await Files.Fm(new CopyRequest { ItemPaths = paths.Split(';'), DirectoryPath = dir });

        static async Task<FileManagerResult> Move(string paths, string dir) => (FileManagerResult)await Files.Fm(new MoveRequest { ItemPaths = paths.Split(';'), DirectoryPath = dir });

        static async Task<FileManagerResult> Upload(string file, string dir) => (FileManagerResult)await Files.Fm(new UploadRequest { FileName = Path.GetFileName(file), DirectoryPath = dir, NewFileData = File.ReadAllBytes(file) });

        static async Task<string> Download(string paths, string saveAs)
        {
            var data = (byte[])await Files.Fm(new DownloadRequest { ItemPaths = paths.Split(';') });
            if (data == null)
            {
                return $"{FileManagerResult.NotAllowFromPath}";   // the handler answers a refused Get, or items it could not pack, with no data
            }
            File.WriteAllBytes(saveAs, data);
            return $"{data.Length} bytes to {saveAs}";
        }

        static async Task<string> Thumbnail(string path, int dimension, string savePng)
        {
            var info = ((ThumbsResponse)await Files.Fm(new ThumbsRequest { Paths = new[] { path }, Dimension = dimension })).ThumbnailReturnInfos[0];
            File.WriteAllBytes(savePng, info.Img);
            return $"{(ThumbnailType)info.Type} {info.FinalWidth}x{info.FinalHeight} to {savePng}";
        }

        static Task<int> RelayDownload(string file, string dir) => Core.Instance.StartDownloadTask(Core.Instance.CreateTransferTask(), file, dir, Files.Printer());

        static Task<int> RelayUpload(string file, string dir) => Core.Instance.StartUploadTask(Core.Instance.CreateTransferTask(), file, dir, Files.Printer());

        static int RelayTasks() => Core.Instance.GetRelayFileTaskCount();

        static bool StopRelay() => Core.Instance.StopRelayFileTask();

        static string Rules(string cusid) => JsonConvert.SerializeObject(Core.Instance.FileManagerGetRulesByCusid(cusid));

        static string StaticRules() => JsonConvert.SerializeObject(Core.Instance.FileManagerGetStaticRules());

        static int Share(string path, FileManagerRights rights, bool applyToSubdir, string cusid) => Core.Instance.FileManagerAddOrUpdateRuleByCusid(path, (int)rights, applyToSubdir, cusid);

        static int Unshare(string path, string cusid) => Core.Instance.FileManagerRemoveRuleByCusid(path, cusid);

        static int ResetRules(string cusid) => Core.Instance.FileManagerResetRuleByCusid(cusid);

        static void TransferDir(string dir) => Core.Instance.SetDefaultTransferDirectory(dir);

        static void Serve(int seconds) => Thread.Sleep(TimeSpan.FromSeconds(seconds));
    }
}
