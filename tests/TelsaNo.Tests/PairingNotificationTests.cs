using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using Newtonsoft.Json.Linq;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace TelsaNo.Tests
{
    [Collection("Core")]
    public class PairingNotificationTests
    {
        // Loads the handler SetupOnPremiseTarget registers under the key and returns what the event hands the host.
        static async Task<string> Raise(string typeName, string url, string body, Action<EventHandler> subscribe, Action<EventHandler> unsubscribe)
        {
            string raised = null;
            EventHandler handler = (s, e) => raised = (string)s;
            subscribe(handler);
            try
            {
                var inproc = (IOnPremiseInProcHandler)Activator.CreateInstance(Assembly.Load("TelsaNo").GetType(typeName, true));
                var response = new FileManagerHandlerTests.Response();
                await inproc.ProcessRequest(new FileManagerHandlerTests.Request { Url = url, Stream = new MemoryStream(Encoding.UTF8.GetBytes(body)) }, response, CancellationToken.None, new OnPremiseTargetRequestContext());
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
            finally { unsubscribe(handler); }
            return raised;
        }

        [Fact]
        public async Task MappingReqRaisesMappingRequestEventWithTheBody()
        {
            string raised = await Raise("BRIVERIA.Galteno.MappingReq.MappingReqProcHandler", "MappingReq", "{\"code\":\"1234\"}",
                h => Core.Instance.mappingRequestEvent += h, h => Core.Instance.mappingRequestEvent -= h);
            Assert.Equal("{\"code\":\"1234\"}", raised);
        }

        [Fact]
        public async Task PairNewDeviceRaisesPairDeviceRequestEventNamedByTheUrl()
        {
            string raised = await Raise("BRIVERIA.Galteno.Binding.PairDeviceBindingProcHandler", "PairNewDevice/?x=1", "{\"vcode\":\"42\"}",
                h => Core.Instance.pairDeviceRequestEvent += h, h => Core.Instance.pairDeviceRequestEvent -= h);
            var json = JObject.Parse(raised);
            Assert.Equal("PairNewDevice", (string)json["id"]);
            Assert.Equal("42", (string)json["vcode"]);
        }

        [Fact]
        public async Task SendNotificationForUWPStartsTheNotifierToolWithTheReceivedFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string record = Path.Combine(dir, "args");
            string tool = Path.Combine(dir, "B9ECED6F.ASUSPCAssistant.BriveriaMyBRIVERIANotification.exe");
            File.WriteAllText(tool, $"#!/bin/sh\necho shown\nprintf '%s\\n' \"$@\" > {record}.tmp && mv {record}.tmp {record}\n");
            System.Diagnostics.Process.Start("chmod", $"+x {tool}").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            string json = new JObject { ["FileCount"] = "2", ["DeviceName"] = "Desk \"A\"", ["FileName"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("/tmp/a b.txt")) }.ToString();
            Assert.True(await Core.Instance.SendNotificationForUWP(json));
            for (int i = 0; i < 50 && !File.Exists(record); i++) await Task.Delay(100);
            Assert.Equal(new[] { "-Link", "/file", "ReceiveCompleted", "Desk A", "2", "/tmp/a b.txt" }, File.ReadAllLines(record));
            Assert.True(RelayServerFixture.WaitUntil(() => RelayServerFixture.Traced("[RunAsToastNotifierTool] Output: shown") > 0));
            Directory.Delete(dir, true);
        }
    }
}
