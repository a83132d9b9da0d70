using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace TelsaNo.Tests
{
    // the handlers as Core's SetupOnPremiseTarget loads them, on files made in a folder of the test's own
    [Collection("Core")]
    public class FileJobsTests : IDisposable
    {
        const string FileManager = "BRIVERIA.Galteno.FileManager.InProcService.FileManagerHandler";
        const string Transfer = "BRIVERIA.Galteno.FileManager.InprocService.FileTransferHandler";
        const int Full = (int)(FileManagerRights.Read | FileManagerRights.Write | FileManagerRights.Get | FileManagerRights.Add | FileManagerRights.Delete);

        readonly string cusid = Guid.NewGuid().ToString();
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public FileJobsTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "abc");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
            File.WriteAllText(Path.Combine(dir, "c.txt"), "cc");
        }

        public void Dispose() => Directory.Delete(dir, true);

        string P(string name) => Path.Combine(dir, name);

        int Allow(string path, int rights = Full, bool sub = true) => Core.Instance.FileManagerAddOrUpdateRuleByCusid(path, rights, sub, cusid);

        async Task<FileManagerHandlerTests.Response> Send(string type, string url, byte[] body, Dictionary<string, string> headers = null)
        {
            var handler = (IOnPremiseInProcHandler)Activator.CreateInstance(Assembly.Load("TelsaNo").GetType(type, true));
            var response = new FileManagerHandlerTests.Response();
            var request = new FileManagerHandlerTests.Request { Url = url, Stream = new MemoryStream(body) };
            request.HttpHeaders = new Dictionary<string, string>(headers ?? new Dictionary<string, string>()) { ["selfcusid"] = cusid, ["Content-Length"] = body.Length.ToString() };
            await handler.ProcessRequest(request, response, CancellationToken.None, new OnPremiseTargetRequestContext());
            return response;
        }

        async Task<object> Rpc<T>(T content)
        {
            var response = await Send(FileManager, "FileManager", RpcRequest.Pack(content, cusid, "dev1"));
            return RpcResponse.Unpack(((MemoryStream)response.Stream).ToArray())?.Content;
        }

        async Task<string> Text(string url, Dictionary<string, string> headers, byte[] body = null)
        {
            var response = await Send(Transfer, url, body ?? new byte[0], headers);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using (var reader = new StreamReader(response.Stream))
            {
                return reader.ReadToEnd();
            }
        }

        static string Md5(byte[] data) => BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", "");

        [Fact]
        public async Task NavigateOrdersLimitsAndOffsets()
        {
            Allow(dir);
            var result = (NavigateResult)await Rpc(new NavigateRequest { DirectoryPath = dir, Order = OrderType.DescBySize, Limit = 2, Offset = 1 });
            Assert.Equal(4, result.PathItemsContainer.TotalCount);
            Assert.Equal(new[] { "c.txt", "b.txt" }, result.PathItemsContainer.PathItems.Select(x => x.Name));
        }

        [Fact]
        public async Task NavigateUsersharedListsSharedFolders()
        {
            Allow(P("sub"));
            var result = (NavigateResult)await Rpc(new NavigateRequest { DirectoryPath = "usershared" });
            Assert.Contains(result.PathItemsContainer.PathItems, x => x.Name == "sub" && x.IsDirectory);
        }

        [Fact]
        public async Task NewFolderRenameCopyAndMove()
        {
            Allow(dir);
            Assert.Equal((int)FileManagerResult.Success, await Rpc(new CreateFolderRequest { DirectoryPath = dir, FolderName = "new" }));
            Assert.Equal((int)FileManagerResult.Success, await Rpc(new RenameRequest { ItemPath = P("a.txt"), NewName = "d.txt" }));
            Assert.Equal((int)FileManagerResult.Success, await Rpc(new CopyRequest { ItemPaths = new[] { P("d.txt"), P("sub") }, DirectoryPath = P("new") }));
            Assert.Equal((int)FileManagerResult.Success, await Rpc(new MoveRequest { ItemPaths = new[] { P("b.txt") }, DirectoryPath = P("sub") }));
            Assert.Equal((int)FileManagerResult.Success, await Rpc(new RenameRequest { ItemPath = P("new"), NewName = "n2" }));
            Assert.Equal("abc", File.ReadAllText(P("n2/d.txt")));
            Assert.True(Directory.Exists(P("n2/sub")) && File.Exists(P("d.txt")) && !File.Exists(P("a.txt")));
            Assert.Equal("b", File.ReadAllText(P("sub/b.txt")));
            Assert.False(File.Exists(P("b.txt")));
        }

        [Fact]
        public async Task UploadToUserdefaultLandsInTheDefaultTransferDirectory()
        {
            Allow(dir);
            string before = Core.Instance.DefaultTransferDirectory;
            Core.Instance.SetDefaultTransferDirectory(P("dl"));
            Assert.Equal(P("dl"), Core.Instance.DefaultTransferDirectory);
            Assert.Equal((int)FileManagerResult.Success, await Rpc(new UploadRequest { DirectoryPath = "userdefault", FileName = "u.txt", NewFileData = Encoding.UTF8.GetBytes("up") }));
            Core.Instance.SetDefaultTransferDirectory(before);
            Assert.Equal("up", File.ReadAllText(P("dl/u.txt")));
        }

        [Fact]
        public async Task DownloadSendsOneFileRawAndSeveralAsZip()
        {
            Allow(dir);
            Assert.Equal("abc", Encoding.UTF8.GetString((byte[])await Rpc(new DownloadRequest { ItemPaths = new[] { P("a.txt") } })));
            var zip = new ZipArchive(new MemoryStream((byte[])await Rpc(new DownloadRequest { ItemPaths = new[] { P("a.txt"), P("c.txt"), P("sub") } })));
            Assert.Equal(new[] { "a.txt", "c.txt" }, zip.Entries.Select(x => x.FullName).OrderBy(x => x));
            Assert.Equal("cc", new StreamReader(zip.GetEntry("c.txt").Open()).ReadToEnd());
        }

        [Fact]
        public async Task ThumbnailIsAPngOfTheDimensionOrTheIcon()
        {
            Allow(dir);
            using (var bitmap = new Bitmap(200, 100))
            {
                bitmap.Save(P("p.png"));
            }
            var result = (ThumbsResponse)await Rpc(new ThumbsRequest { Paths = new[] { P("p.png"), P("a.txt") }, Dimension = 64 });
            Assert.Equal((int)ErrorCode.ALL_OK, result.Result);
            using (var png = new Bitmap(new MemoryStream(result.ThumbnailReturnInfos[0].Img)))
            {
                Assert.Equal(new Size(64, 32), png.Size);
            }
            Assert.Equal((int)ThumbnailType.Icon, result.ThumbnailReturnInfos[1].Type);
            Assert.NotEmpty(result.ThumbnailReturnInfos[1].Img);
        }

        [Fact]
        public async Task RefusedPathsAreNotTouched()
        {
            Allow(P("sub"), (int)FileManagerRights.Read, false);
            Assert.Equal(5, ((NavigateResult)await Rpc(new NavigateRequest { DirectoryPath = dir })).Result);
            Assert.Equal((int)FileManagerResult.NotAllowToPath, await Rpc(new CreateFolderRequest { DirectoryPath = P("sub"), FolderName = "x" }));
            Assert.Equal((int)FileManagerResult.NotAllowFromPath, await Rpc(new RenameRequest { ItemPath = P("a.txt"), NewName = "x" }));
            Assert.Null(await Rpc(new DownloadRequest { ItemPaths = new[] { P("a.txt") } }));
            Assert.Equal((int)FileManagerResult.NotAllowToPath, await Rpc(new MoveRequest { ItemPaths = new[] { P("a.txt") }, DirectoryPath = P("sub") }));
            Assert.True(File.Exists(P("a.txt")) && !Directory.Exists(P("sub/x")));
        }

        [Theory]
        [InlineData(true, (int)FileManagerResult.Success)]
        [InlineData(false, 5)]
        public async Task RuleReachesSubdirectoriesOnlyWhenAsked(bool applyToSubdir, int expected)
        {
            Allow(dir, Full, applyToSubdir);
            Assert.Equal(expected, ((NavigateResult)await Rpc(new NavigateRequest { DirectoryPath = P("sub") })).Result);
        }

        [Fact]
        public async Task RulesAreAddedRemovedAndReset()
        {
            Assert.Equal(0, Allow(dir));
            Assert.Equal(0, Allow(P("a.txt"), (int)FileManagerRights.Get));
            Assert.Equal(new[] { dir + Path.DirectorySeparatorChar, P("a.txt") }, Core.Instance.FileManagerGetRulesByCusid(cusid).Rules.Select(x => x.Path).OrderBy(x => x));
            Assert.Equal(0, Core.Instance.FileManagerRemoveRuleByCusid(P("a.txt"), cusid));
            Assert.Single(Core.Instance.FileManagerGetRulesByCusid(cusid).Rules);
            Assert.Equal(0, Core.Instance.FileManagerResetRuleByCusid(cusid));
            Assert.Empty(Core.Instance.FileManagerGetRulesByCusid(cusid).Rules);
            Assert.Equal(5, ((NavigateResult)await Rpc(new NavigateRequest { DirectoryPath = dir })).Result);
            var downloads = Core.Instance.FileManagerGetStaticRules().Rules.Single();
            Assert.True(downloads.Path.EndsWith("Downloads" + Path.DirectorySeparatorChar) && downloads.ApplyToSubdirectory);
        }

        [Fact]
        public async Task DownloadSizeChecksumAndFileAgree()
        {
            Allow(dir);
            File.WriteAllBytes(P("big.bin"), Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
            var from = new Dictionary<string, string> { ["fromfile"] = WebUtility.UrlEncode(P("big.bin")) };
            var response = await Send(Transfer, "download/file", new byte[0], new Dictionary<string, string>(from) { ["retry"] = "100" });
            var rest = new MemoryStream();
            using (response.Stream)
            {
                response.Stream.CopyTo(rest);
            }
            Assert.Equal(File.ReadAllBytes(P("big.bin")).Skip(100), rest.ToArray());
            Assert.Equal("300000", await Text("download/size", from));
            Assert.Equal(Md5(File.ReadAllBytes(P("big.bin"))), await Text("download/checksum", from));
            Assert.Equal("abc", await Text("download/qrcodefile", new Dictionary<string, string> { ["downloadfile"] = P("a.txt") }));
        }

        [Fact]
        public async Task DownloadQrcodefileNeedsTheGetRight()
        {
            Allow(P("sub"));
            var response = await Send(Transfer, "download/qrcodefile", new byte[0], new Dictionary<string, string> { ["downloadfile"] = P("a.txt") });
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal(((int)FileManagerResult.UserRightDenied).ToString(), response.HttpHeaders["FM-Result"]);
        }

        [Fact]
        public async Task UploadSizeFileAndFileV2()
        {
            Allow(dir);
            var events = new List<string>();
            Core.Instance.SetNotificationInterface((id, body) => { lock (events) events.Add(id + " " + Encoding.UTF8.GetString(body)); return Task.CompletedTask; });
            var to = new Dictionary<string, string> { ["tofolder"] = WebUtility.UrlEncode(dir), ["tempname"] = "t.anywhere", ["isretry"] = "false" };
            File.WriteAllText(P("t.anywhere"), "12");
            Assert.Equal("2", await Text("upload/size", to));
            Assert.Equal(Md5(Encoding.UTF8.GetBytes("345")), await Text("upload/file", new Dictionary<string, string>(to) { ["tempname"] = "w.anywhere" }, Encoding.UTF8.GetBytes("345")));
            Assert.Equal("345", File.ReadAllText(P("w.anywhere")));
            var v2 = new Dictionary<string, string>(to) { ["tempname"] = "v.anywhere", ["filename"] = "v.txt", ["retry"] = "4", ["checksum"] = Md5(Encoding.UTF8.GetBytes("data")) };
            Assert.Equal(v2["checksum"], await Text("upload/file_v2", v2, Encoding.UTF8.GetBytes("data")));
            Assert.Equal("data", File.ReadAllText(P("v.txt")));
            Assert.Equal(new[] { "UploadStart " + P("v.txt"), "UploadCompleted " + P("v.txt") }, events);
        }

        [Theory]
        [InlineData("upload/file", "../a.txt", "")]
        [InlineData("upload/file_v2", "t.anywhere", "../a.txt")]
        public async Task UploadNamesStayInTheCheckedFolder(string url, string tempname, string filename)
        {
            Allow(P("sub"));
            var headers = new Dictionary<string, string> { ["tofolder"] = WebUtility.UrlEncode(P("sub")), ["tempname"] = tempname, ["filename"] = WebUtility.UrlEncode(filename), ["checksum"] = "0" };
            await Send(Transfer, url, Encoding.UTF8.GetBytes("345"), headers);
            Assert.Equal("abc", File.ReadAllText(P("a.txt")));
            Assert.Equal("345", File.ReadAllText(P("sub/a.txt")));
        }

        [Theory]
        [InlineData("sub", "4")]
        [InlineData("new.txt", "9")]
        public async Task UploadFileV2ThatIsNotStoredIsAFailure(string filename, string size)
        {
            Allow(dir);
            var headers = new Dictionary<string, string> { ["tofolder"] = WebUtility.UrlEncode(dir), ["tempname"] = "t.anywhere", ["filename"] = filename, ["retry"] = size, ["checksum"] = "0" };
            Assert.Equal(HttpStatusCode.ExpectationFailed, (await Send(Transfer, "upload/file_v2", Encoding.UTF8.GetBytes("data"), headers)).StatusCode);
            Assert.True(Directory.Exists(P("sub")) && !File.Exists(P("new.txt")));
        }

        [Fact]
        public async Task UploadQrcodefileKeepsThePartsFileName()
        {
            Allow(dir);
            var head = "--bnd\r\nContent-Disposition: form-data; filename=\"q.txt\"\r\nContent-Type: text/plain\r\n\r\n";
            // the handler takes the trailer to be as long as the first two header lines without the second one's CR LF
            var body = Encoding.UTF8.GetBytes(head + "qr data" + new string('-', head.IndexOf('\r', 7)));
            var headers = new Dictionary<string, string> { ["tofolder"] = WebUtility.UrlEncode(dir), ["filesize"] = body.Length.ToString() };
            Assert.Equal("Upload success", await Text("upload/qrcodefile", headers, body));
            Assert.Equal("qr data", File.ReadAllText(P("q.txt")));
        }

        [Theory]
        [InlineData((int)FileManagerRights.Read, false)]
        [InlineData(Full, true)]
        public async Task UploadQrcodefileNeedsTheAddRightAndTheWholeFile(int rights, bool cut)
        {
            Allow(dir, rights);
            var head = "--bnd\r\nContent-Disposition: form-data; filename=\"q.txt\"\r\nContent-Type: text/plain\r\n\r\n";
            var body = Encoding.UTF8.GetBytes(head + "qr data" + new string('-', head.IndexOf('\r', 7)));
            var headers = new Dictionary<string, string> { ["tofolder"] = WebUtility.UrlEncode(dir), ["filesize"] = body.Length.ToString() };
            // cut: the stream ends inside the file's data
            var sent = body.Take(cut ? head.Length + 3 : body.Length).ToArray();
            Assert.Equal(HttpStatusCode.ExpectationFailed, (await Send(Transfer, "upload/qrcodefile", sent, headers)).StatusCode);
            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Theory]
        [InlineData("download/file", "fromfile", "a.txt", FileManagerResult.UserRightDenied)]
        [InlineData("upload/file_v2", "tofolder", "", FileManagerResult.AddRightDenied)]
        public async Task TransferRefusalIs403WithFmResult(string url, string header, string name, FileManagerResult expected)
        {
            Allow(dir, (int)FileManagerRights.Read);
            var response = await Send(Transfer, url, new byte[1], new Dictionary<string, string> { [header] = WebUtility.UrlEncode(P(name)), ["tempname"] = "x" });
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal(((int)expected).ToString(), response.HttpHeaders["FM-Result"]);
            Assert.False(File.Exists(P("x")));
        }
    }
}
