using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.Streaming;
using BRIVERIA.Galteno.Streaming.RPC;
using BRIVERIA.Galteno.Streaming.RPC.Message;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace TelsaNo.Tests
{
    public class StreamingTests
    {
        class Request : IOnPremiseTargetRequest
        {
            public string Url { get; set; }
            public IReadOnlyDictionary<string, string> HttpHeaders { get; set; } = new Dictionary<string, string>();
            public Stream Stream { get; set; }
        }

        class Response : IOnPremiseTargetResponse
        {
            public HttpStatusCode StatusCode { get; set; }
            public IDictionary<string, string> HttpHeaders { get; set; }
            public Stream Stream { get; set; }
        }

        static async Task<StreamingResponse> Send<T>(T content)
        {
            var handler = (IOnPremiseInProcHandler)Activator.CreateInstance(
                Assembly.Load("TelsaNo").GetType("BRIVERIA.Galteno.Streaming.StreamingProcHandler", true));
            var response = new Response();
            await handler.ProcessRequest(new Request { Url = "Streaming", Stream = new MemoryStream(StreamingRequest.Pack(content, "cus1", "dev1")) },
                response, CancellationToken.None, new OnPremiseTargetRequestContext());
            return StreamingResponse.Unpack(((MemoryStream)response.Stream).ToArray());
        }

        [Fact]
        public void RangeReadThroughTheController()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
            var bytes = new byte[300000];
            new Random(9).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            Assert.True(Core.Instance.StartStreamingServer());
            Core.Instance.StreamingList["range-test"] = file;

            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{Core.Instance.StreamingServerPort}/Streaming/Play/range-test");
            request.AddRange(1000, 200999);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                Assert.Equal(bytes.Skip(1000).Take(200000), body.ToArray());
            }
            Core.Instance.StreamingList.TryRemove("range-test", out _);
            File.Delete(file);
        }

        [Fact]
        public async Task StopOfAnUnknownStreamIsReady()
        {
            var response = await Send(new StopStreamingRequest { TaskId = "none", FileNameId = "none", ChannelType = 1 });
            Assert.Equal(StreamingCommand.StopStreaming, response.Cmd);
            Assert.Equal((int)StreamingStatus.Ready, ((StopStreamingResponse)response.Content).Result);
        }
    }
}
