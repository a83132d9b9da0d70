using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.RuleManagement.Utility;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace TelsaNo.Tests
{
    public class FileManagerHandlerTests
    {
        internal class Request : IOnPremiseTargetRequest
        {
            public string Url { get; set; }
            public IReadOnlyDictionary<string, string> HttpHeaders { get; set; } = new Dictionary<string, string>();
            public Stream Stream { get; set; }
        }

        internal class Response : IOnPremiseTargetResponse
        {
            public HttpStatusCode StatusCode { get; set; }
            public IDictionary<string, string> HttpHeaders { get; set; }
            public Stream Stream { get; set; }
        }

        [Fact]
        public async Task NavigateListsTheSharedFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "abc");
            RuleManager.Instance.AddOrUpdateFMRuleByCusid(dir, (int)FileManagerRights.Navigate, true, "cus1");

            var response = await Handle(RpcRequest.Pack(new NavigateRequest { DirectoryPath = dir, Order = OrderType.AscByName }, "cus1", "dev1"));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var result = (NavigateResult)RpcResponse.Unpack(((MemoryStream)response.Stream).ToArray()).Content;
            Assert.Equal((int)FileManagerResult.Success, result.Result);
            Assert.Equal(new[] { "sub", "a.txt" }, result.PathItemsContainer.PathItems.Select(x => x.Name));
            Assert.Equal(3, result.PathItemsContainer.PathItems[1].Size);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TheProgramsOwnFolderIsNotShared()
        {
            string dir = Path.GetDirectoryName(typeof(RuleManager).Assembly.Location);
            Assert.Equal(Result.Error, RuleManager.Instance.AddOrUpdateFMRuleByCusid(dir, (int)FileManagerRights.Navigate, false, "cus-own"));
            Assert.False(RuleManager.Instance.CheckFMRightsByCusid(dir, FileManagerRights.Navigate, "cus-own"));
        }

        [Fact]
        public async Task DownloadOfOneFolderIsAZipOfIt()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "a.txt"), "abc");
            RuleManager.Instance.AddOrUpdateFMRuleByCusid(dir, (int)FileManagerRights.Get, true, "cus1");

            var response = await Handle(RpcRequest.Pack(new DownloadRequest { ItemPaths = new[] { Path.Combine(dir, "sub") } }, "cus1", "dev1"));
            var blob = (byte[])RpcResponse.Unpack(((MemoryStream)response.Stream).ToArray()).Content;
            using (var zip = new ZipArchive(new MemoryStream(blob)))
                Assert.Equal(new[] { "sub/a.txt" }, zip.Entries.Select(x => x.FullName));
            Directory.Delete(dir, true);
        }

        [Fact]
        public async Task DownloadOfAMissingFileHasNoData()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            RuleManager.Instance.AddOrUpdateFMRuleByCusid(dir, (int)FileManagerRights.Get, true, "cus1");

            var response = await Handle(RpcRequest.Pack(new DownloadRequest { ItemPaths = new[] { Path.Combine(dir, "gone.txt") } }, "cus1", "dev1"));
            Assert.Null(RpcResponse.Unpack(((MemoryStream)response.Stream).ToArray())?.Content);
            Directory.Delete(dir, true);
        }

        [Fact]
        public async Task RequestThatDoesNotUnpackGetsAnErrorReply()
        {
            var response = await Handle(new byte[] { 1, 2, 3 });
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        }

        static async Task<Response> Handle(byte[] body)
        {
            var handler = (IOnPremiseInProcHandler)Activator.CreateInstance(
                Assembly.Load("TelsaNo").GetType("BRIVERIA.Galteno.FileManager.InProcService.FileManagerHandler", true));
            var response = new Response();
            await handler.ProcessRequest(new Request { Url = "FileManager", Stream = new MemoryStream(body) }, response, CancellationToken.None, new OnPremiseTargetRequestContext());
            return response;
        }
    }
}
