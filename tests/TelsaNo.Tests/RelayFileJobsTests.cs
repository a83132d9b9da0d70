using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using Xunit;

namespace TelsaNo.Tests
{
    // Core's relay jobs with this device as its own target: the relay server stand-in carries each request to the handler
    [Collection("Core")]
    public class RelayFileJobsTests : IDisposable
    {
        const string Cusid = "cus-files";

        readonly RelayServerFixture _relay;
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly List<string> events = new List<string>();

        public RelayFileJobsTests(RelayServerFixture relay)
        {
            _relay = relay;
            Directory.CreateDirectory(Path.Combine(dir, "down"));
            Directory.CreateDirectory(Path.Combine(dir, "up"));
            File.WriteAllBytes(P("a.bin"), Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray());
            Core.Instance.SetNotificationInterface((id, body) => { lock (events) events.Add(id + " " + Encoding.UTF8.GetString(body)); return Task.CompletedTask; });
        }

        public void Dispose()
        {
            _relay.Logout();
            Directory.Delete(dir, true);
        }

        string P(string name) => Path.Combine(dir, name);

        async Task TargetSelf(int rights)
        {
            await _relay.Login(Cusid);
            Assert.True(await Core.Instance.CheckConnectionAlive(RelayServerFixture.TargetInfo(Cusid, RelayServerFixture.Device)));
            Core.Instance.FileManagerResetRuleByCusid(Cusid);
            Core.Instance.FileManagerAddOrUpdateRuleByCusid(dir, rights, true, Cusid);
        }

        [Fact]
        public async Task FileManagerRequestAsyncIsAnsweredByTheTargetsHandler()
        {
            await TargetSelf(int.MaxValue);
            var answer = await Core.Instance.FileManagerRequestAsync(RpcRequest.Pack(new NavigateRequest { DirectoryPath = dir, Order = OrderType.AscByName }, Cusid, RelayServerFixture.Device));
            var result = (NavigateResult)RpcResponse.Unpack(answer).Content;
            Assert.Equal(new[] { "down", "up", "a.bin" }, result.PathItemsContainer.PathItems.Select(x => x.Name));
        }

        [Fact]
        public async Task RelayDownloadAndUploadReportProgress()
        {
            await TargetSelf(int.MaxValue);
            var progress = new List<double>();
            var reporter = new Progress<IProgressInfo>(p => { lock (progress) progress.Add(p.percentage); });
            Assert.Equal(0, await Core.Instance.StartDownloadTask(Core.Instance.CreateTransferTask(), P("a.bin"), P("down"), reporter));
            Assert.Equal(0, await Core.Instance.StartUploadTask(Core.Instance.CreateTransferTask(), P("a.bin"), P("up"), reporter));
            Assert.Equal(File.ReadAllBytes(P("a.bin")), File.ReadAllBytes(P("down/a.bin")));
            Assert.Equal(File.ReadAllBytes(P("a.bin")), File.ReadAllBytes(P("up/a.bin")));
            Assert.True(RelayServerFixture.WaitUntil(() => { lock (progress) return progress.Count(x => x == 100) >= 2; }));
            Assert.Equal(new[] { "UploadStart " + P("up/a.bin"), "UploadCompleted " + P("up/a.bin") }, events);
        }

        [Fact]
        public async Task RefusedRelayDownloadIsPermissionDenied()
        {
            await TargetSelf((int)FileManagerRights.Read);
            Assert.Equal((int)EX_FTMGR_RESULT.PERMISSION_DENIED, await Core.Instance.StartDownloadTask(Core.Instance.CreateTransferTask(), P("a.bin"), P("down"), null));
            Assert.Empty(Directory.GetFiles(P("down")));
        }

        [Fact]
        public async Task RelayDownloadIntoAFolderNotWritableIsPermissionDenied()
        {
            await TargetSelf(int.MaxValue);
            Assert.Equal((int)EX_FTMGR_RESULT.PERMISSION_DENIED, await Core.Instance.StartDownloadTask(Core.Instance.CreateTransferTask(), P("a.bin"), "/sys", null));
        }

        [Fact]
        public async Task RelayedSendNotificationReachesTheHost()
        {
            string link = await _relay.Login(Cusid);
            Assert.Equal("", _relay.Post($"relay/{link}/SendNotification", "{\"n\":1}"));
            Assert.True(RelayServerFixture.WaitUntil(() => { lock (events) return events.Contains("SendNotification {\"n\":1}"); }));
        }

        [Fact]
        public async Task RelayDownloadStoppedAfterFailedAttemptsIsCancelled()
        {
            await TargetSelf(int.MaxValue);
            var delay = FileTransferManager.Instance.RetryDelaySeconds;
            FileTransferManager.Instance.RetryDelaySeconds = TimeSpan.FromMilliseconds(100);
            try
            {
                var download = Core.Instance.StartDownloadTask(Core.Instance.CreateTransferTask(), P("missing.bin"), P("down"), null);
                await Task.Delay(1000);
                Assert.True(Core.Instance.StopRelayFileTask());
                Assert.Equal((int)EX_FTMGR_RESULT.CANCELLED, await download);
            }
            finally { FileTransferManager.Instance.RetryDelaySeconds = delay; }
        }

        [Fact]
        public async Task RelayFileTasksAreCountedAndStopped()
        {
            int before = Core.Instance.GetRelayFileTaskCount();
            Core.Instance.CreateTransferTask();
            Core.Instance.CreateTransferTask();
            Assert.Equal(before + 2, Core.Instance.GetRelayFileTaskCount());
            Assert.True(Core.Instance.StopRelayFileTask());
            Assert.Equal(0, Core.Instance.GetRelayFileTaskCount());
        }
    }
}
