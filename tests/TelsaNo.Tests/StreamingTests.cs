using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.Streaming;
using BRIVERIA.Galteno.Streaming.RPC;
using BRIVERIA.Galteno.Streaming.RPC.Message;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace TelsaNo.Tests
{
    [Collection("Core")]
    public class StreamingTests : IDisposable
    {
        const string Cusid = "cus-stream";
        readonly RelayServerFixture relay;
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string file;
        internal readonly byte[] bytes = new byte[300000];

        public StreamingTests(RelayServerFixture relay)
        {
            this.relay = relay;
            Assert.Equal(Cusid + "_" + RelayServerFixture.Device, relay.Login(Cusid).Result);
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, "movie.mp4");
            new Random(9).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            Core.Instance.FileManagerAddOrUpdateRuleByCusid(dir, (int)FileManagerRights.Get, true, Cusid);
        }

        public void Dispose()
        {
            relay.Logout();
            Core.Instance.FileManagerRemoveRuleByCusid(dir, Cusid);
            Directory.Delete(dir, true);
        }

        static async Task<FileManagerHandlerTests.Response> Handle(byte[] packed)
        {
            var handler = (IOnPremiseInProcHandler)Activator.CreateInstance(
                Assembly.Load("TelsaNo").GetType("BRIVERIA.Galteno.Streaming.StreamingProcHandler", true));
            var response = new FileManagerHandlerTests.Response();
            await handler.ProcessRequest(new FileManagerHandlerTests.Request { Url = "Streaming", Stream = new MemoryStream(packed) }, response, CancellationToken.None, new OnPremiseTargetRequestContext());
            return response;
        }

        static async Task<T> Send<T>(object content)
        {
            var packed = (byte[])typeof(StreamingRequest).GetMethod("Pack").MakeGenericMethod(content.GetType()).Invoke(null, new[] { content, Cusid, RelayServerFixture.Device });
            return (T)StreamingResponse.Unpack(((MemoryStream)(await Handle(packed)).Stream).ToArray()).Content;
        }

        internal static byte[] Read(string url, int from, int to)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AddRange(from, to);
            request.Timeout = 10000;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var body = new MemoryStream())
            {
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                response.GetResponseStream().CopyTo(body);
                return body.ToArray();
            }
        }

        // plays the file from this device's own link; the stand-in chrome records the page it is given and stays up until killed
        internal async Task<(string url, Process chrome)> Play()
        {
            File.WriteAllText(Path.Combine(dir, "chrome"), $"#!/bin/sh\ncat \"$3\" > '{dir}/page'\necho $$ > '{dir}/pid'\nexec sleep 60\n");
            Process.Start("chmod", $"+x '{dir}/chrome'").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            Assert.True(await Core.Instance.CheckConnectionAlive(RelayServerFixture.TargetInfo(Cusid, RelayServerFixture.Device)));
            await Core.Instance.PlayStreaming(file);
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(dir, "pid")); i++)
            {
                Thread.Sleep(100);
            }
            var chrome = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(dir, "pid"))));
            return (Regex.Match(File.ReadAllText(Path.Combine(dir, "page")), "https://localhost:([^\"]+)").Groups[1].Value, chrome);
        }

        internal static void Close(Process chrome, string id)
        {
            chrome.Kill();
            for (int i = 0; i < 100 && Core.Instance.StreamingList.ContainsKey(id); i++)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public async Task PlayStreamingByRelayServesTheFile()
        {
            var (url, chrome) = await Play();
            Assert.Equal(bytes.Skip(1000).Take(200000), Read("http://127.0.0.1:" + url, 1000, 200999));
            Assert.Equal(bytes.Skip(100).Take(100), Read("http://127.0.0.1:" + url, 100, 199));
            Close(chrome, url.Split('/').Last());
        }

        [Fact]
        public async Task ClosingThePlayerStopsTheStream()
        {
            var (url, chrome) = await Play();
            string id = url.Split('/').Last();
            Assert.True(Core.Instance.StreamingList.ContainsKey(id));
            Close(chrome, id);
            Assert.False(Core.Instance.StreamingList.ContainsKey(id));
            Assert.Equal(0, Core.Instance.CheckAgentStatus() & 0x10);
        }

        [Fact]
        public void RangeReadThroughTheController()
        {
            Assert.True(Core.Instance.StartStreamingServer());
            Core.Instance.StreamingList["range-test"] = file;
            Assert.Equal(bytes.Skip(1000).Take(200000), Read($"http://127.0.0.1:{Core.Instance.StreamingServerPort}/Streaming/Play/range-test", 1000, 200999));
            var past = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{Core.Instance.StreamingServerPort}/Streaming/Play/range-test");
            past.AddRange(bytes.Length, bytes.Length + 10);
            Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, ((HttpWebResponse)Assert.Throws<WebException>(() => past.GetResponse()).Response).StatusCode);
            Core.Instance.StreamingList.TryRemove("range-test", out _);
        }

        [Fact]
        public void TheStreamingServerClosingItsEndClosesTheProxyTask()
        {
            Assert.True(Core.Instance.StartStreamingServer());
            Core.Instance.StreamingList["close-test"] = file;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var player = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port) { ReceiveTimeout = 10000 })
            {
                var task = new StreamingProxyServerTask(new TcpProxyChannel(listener.AcceptTcpClient(), 8192));
                listener.Stop();
                task.Start(Core.Instance.StreamingServerPort);
                var request = Encoding.ASCII.GetBytes("GET /Streaming/Play/close-test HTTP/1.1\r\nHost: localhost\r\nRange: bytes=0-99\r\nConnection: close\r\n\r\n");
                player.GetStream().Write(request, 0, request.Length);
                var reply = new MemoryStream();
                player.GetStream().CopyTo(reply); // ends when the task closes the player's end
                Assert.True(task.IsStopped);
                Assert.Equal(bytes.Take(100), reply.ToArray().Skip((int)reply.Length - 100));
            }
            Core.Instance.StreamingList.TryRemove("close-test", out _);
        }

        [Fact]
        public async Task TheEleventhStreamReachesTheLimit()
        {
            ThreadPool.SetMinThreads(64, 64); // each stream holds pool threads in blocking reads
            var ids = new List<string>();
            for (int i = 0; i < 10; i++)
            {
                var started = await Send<StartRelayStreamingResponse>(new StartRelayStreamingRequest { TaskId = "limit" + i, Ticket = "peer" + i, FileName = file, Request = 1 });
                Assert.Equal((int)StreamingStatus.Ready, started.Result);
                ids.Add(started.FileNameId);
            }
            var refused = await Send<StartRelayStreamingResponse>(new StartRelayStreamingRequest { TaskId = "limit10", Ticket = "peer10", FileName = file, Request = 1 });
            for (int i = 0; i < 10; i++)
            {
                await Send<StopStreamingResponse>(new StopStreamingRequest { TaskId = "limit" + i, FileNameId = ids[i], ChannelType = 1 });
            }
            Assert.Equal((int)StreamingStatus.LimitReached, refused.Result);
            Assert.Equal(0, Core.Instance.CheckAgentStatus() & 0x10);
        }

        [Fact]
        public async Task StartsWithoutChannelFileOrRightAreRefused()
        {
            Assert.Equal((int)StreamingStatus.ChannelFailed, (await Send<StartTcpStreamingResponse>(new StartTcpStreamingRequest { ChannelId = "none", TaskId = "tcp", FileName = file })).Result);
            Assert.Equal((int)StreamingStatus.ChannelFailed, (await Send<StartP2pStreamingResponse>(new StartP2pStreamingRequest { ChannelId = "none", TaskId = "p2p", FileName = file })).Result);
            Assert.Equal((int)StreamingStatus.NotFound, (await Send<StartRelayStreamingResponse>(new StartRelayStreamingRequest { TaskId = "nf", FileName = file + ".none" })).Result);
            Assert.Equal((int)StreamingStatus.NotAllowed, (await Send<StartRelayStreamingResponse>(new StartRelayStreamingRequest { TaskId = "na", FileName = typeof(Core).Assembly.Location })).Result);
        }

        [Fact]
        public async Task ARequestOfAnUnknownCommandIsAnsweredEmpty()
        {
            var response = await Handle(new byte[] { 0x08, 0x63 }); // Cmd 99, a command this device does not know
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(0, response.Stream.Length);
        }

        [Fact]
        public async Task StopOfAnUnknownStreamIsReady()
        {
            var response = await Send<StopStreamingResponse>(new StopStreamingRequest { TaskId = "none", FileNameId = "none", ChannelType = 1 });
            Assert.Equal((int)StreamingStatus.Ready, response.Result);
        }
    }
}
