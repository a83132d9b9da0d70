using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using BRIVERIA.Galteno.RuleManagement.Utility;
using BRIVERIA.Galteno.Signaling;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using ZACommandWrapper.Connectivity;

namespace TelsaNo.Tests
{
    // Core's commands to the server and to a target device, the device here being itself through the relay server stand-in.
    [Collection("Core")]
    public class DeviceCommandTests : IClassFixture<StunServerFixture>, IDisposable
    {
        readonly RelayServerFixture _relay;
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public DeviceCommandTests(RelayServerFixture relay, StunServerFixture stun)
        {
            _relay = relay;
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            _relay.Logout();
            Directory.Delete(_dir, true);
        }

        static string Self(string cusid) => RelayServerFixture.TargetInfo(cusid, RelayServerFixture.Device);

        [Fact]
        public async Task BindingCommandGetsCodesThatQueryBindingInformationKnows()
        {
            await _relay.Login("cus-bind");
            var first = JObject.Parse(await Core.Instance.BindingCommand((BindingCommandType)1, Guid.Empty));
            var again = JObject.Parse(await Core.Instance.BindingCommand(1));
            Assert.Equal(0, (int)first["Result"]);
            Assert.Equal((string)first["Uuid"], (string)again["Uuid"]);
            Assert.Equal((string)first["Uuid"], (string)_relay.Status(Core.Instance.LinkName)["binding"]["Uuid"]);

            Assert.Equal(0, (int)JObject.Parse(await Core.Instance.QueryBindingInformationCommand((string)first["VerificationCode"]))["Result"]);
            Assert.Equal(1, (int)JObject.Parse(await Core.Instance.QueryBindingInformationCommand("unknown"))["Result"]);
        }

        [Fact]
        public async Task PairNewDeviceCodeLetsALoginPairWithThisDevice()
        {
            string link = await _relay.Login("cus-pair"), pairing = null;
            EventHandler onPairing = (s, e) => pairing = (string)JObject.Parse((string)s)["id"] == "PairNewDevice" ? (string)s : pairing;
            Core.Instance.pairDeviceRequestEvent += onPairing;
            try
            {
                string code = Core.Instance.PairNewDeviceCommand(true);
                Assert.Equal(6, code.Length);
                Core.Instance.SetVcodeCommand(code);
                Assert.True(await Core.Instance.LoginCommand());
                Assert.True(RelayServerFixture.WaitUntil(() => pairing != null));
                Assert.Equal(link, (string)JObject.Parse(pairing)["link"]);
                Assert.Equal(string.Empty, Core.Instance.PairNewDeviceCommand(false));
            }
            finally
            {
                Core.Instance.pairDeviceRequestEvent -= onPairing;
            }
        }

        [Fact]
        public async Task QrcodeGetTicketAsyncHasTheTicketFileWrittenWhereAsked()
        {
            string link = await _relay.Login("cus-qr");
            Assert.Equal("{}", await Core.Instance.QrcodeGetTicketAsync(_dir, "ticket.qr", 1));
            var ticket = JObject.Parse(File.ReadAllText(Path.Combine(_dir, "ticket.qr")));
            Assert.Equal(link, (string)ticket["link"]);
            Assert.Equal(32, ((string)ticket["ticket"]).Length);
        }

        [Fact]
        public async Task MappingCommandSendsTheMapping()
        {
            await _relay.Login("cus-map");
            Assert.Equal(0, (int)JObject.Parse(await Core.Instance.MappingCommand("peer-uuid", 2))["Result"]);
            var mapping = _relay.Status(Core.Instance.LinkName)["mapping"];
            Assert.Equal("peer-uuid", (string)mapping["Uuid"]);
            Assert.Equal(2, (int)mapping["MappingReqType"]);
            Assert.Equal("cus-map", (string)mapping["Cus_id"]);
        }

        [Fact]
        public async Task SendNotificationReachesTheTargetsHost()
        {
            string received = null;
            Core.Instance.SetNotificationInterface((id, content) => { received = id + ":" + Encoding.UTF8.GetString(content); return Task.CompletedTask; });
            await _relay.Login("cus-note");
            Assert.True(await Core.Instance.CheckConnectionAlive(Self("cus-note")));
            Assert.True(await Core.Instance.SendNotification("{\"msg\":\"hi\"}"));
            Assert.True(RelayServerFixture.WaitUntil(() => received != null));
            Assert.Equal("SendNotification:{\"msg\":\"hi\"}", received);
        }

        [Fact]
        public async Task GetWebSocketTicketGivesATicketAndItsCode()
        {
            await _relay.Login("cus-ws");
            var ticket = await Core.Instance.GetWebSocketTicket();
            Assert.Equal(32, ticket.Ticket.Length);
            Assert.Equal(16, ticket.Code.Length);
        }

        [Fact]
        public async Task TrafficUsageReportRecordsTheP2pApplicationInfo()
        {
            await _relay.Login("cus-traffic");
            var report = new TrafficUsageReport(Core.Instance.LinkName, DateTime.UtcNow);
            report.IncreaseTotalByteIn(10);
            report.IncreaseTotalByteOut(20);
            report.IncreaseTotalByteOut(5);
            report.Report(P2pApplicationInfo.AppType.RemoteManager);
            Assert.True(RelayServerFixture.WaitUntil(() => _relay.Status(Core.Instance.LinkName)["p2pApplicationInfo"] != null));
            var info = _relay.Status(Core.Instance.LinkName)["p2pApplicationInfo"];
            Assert.Equal(10, (long)info["TotalByteIn"]);
            Assert.Equal(25, (long)info["TotalByteOut"]);
            Assert.Equal((int)P2pApplicationInfo.AppType.RemoteManager, (int)info["Type"]);
        }

        [Fact]
        public async Task WowWakeIsVerifiedByTheRecordOfTheWake()
        {
            await _relay.Login("cus-wow");
            string link = Core.Instance.LinkName;
            Assert.False(await Core.Instance.WowConfig("uri"));
            Assert.True(await Core.Instance.WowWake(Self("cus-wow")));
            string group = (string)_relay.Status(link)["wowWake"]["group_id"];
            Func<string, int, string> record = (id, minutesAgo) => new JObject
            {
                ["command"] = "wake", ["caller_linkid"] = link, ["group_id"] = id, ["wns_timestamp"] = DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("s"),
                ["event_arrived_timestamp"] = DateTime.UtcNow.ToString("s"), ["is_valid_time_interval"] = "1", ["is_sleep"] = "1", ["sent_toast"] = "1", ["is_modern_standby"] = "0"
            }.ToString(Newtonsoft.Json.Formatting.None);

            Assert.Equal(1, await Core.Instance.WOWVerify(record(group, 0)));
            Assert.Equal(0, await Core.Instance.WOWVerify(link, record("other", 0)));
            Assert.Equal(0, await Core.Instance.WOWVerify("never-woken", record(group, 0)));
            Assert.Equal(0, await Core.Instance.WOWVerify(record(group, 5)));
            Assert.Equal(0, await Core.Instance.WOWVerify(record(group, 24 * 60)));

            string events = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "B9ECED6F.ASUSPCAssistant_qmba6cd70vzyy", "LocalState", "wow_event.json");
            Directory.CreateDirectory(Path.GetDirectoryName(events));
            File.WriteAllLines(events, new[] { record(group, 24 * 60) });
            Assert.Equal(0, await Core.Instance.WOWVerify());
            File.WriteAllLines(events, new[] { record(group, 0) });
            Assert.Equal(1, await Core.Instance.WOWVerify());
            Assert.False(File.Exists(events));
        }

        [Fact]
        public void PingHostTriesTheNextHostWhenTheFirstDoesNotResolve()
        {
            Assert.True(NetworkEventManager.PingHost(new System.Collections.Generic.List<string> { "no-such-host.invalid", "127.0.0.1" }));
        }

        // the device's own NIC class entry: a Realtek Ethernet card (VEN_10EC, IfType 6) whose RtHwCapability has the wake bit
        [Fact]
        public async Task WowConfigAndWowDisableConfigureTheRealtekEthernetCardThroughTheAgentService()
        {
            const string nics = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
            using (var nic = Registry.LocalMachine.CreateSubKey(nics + @"\0001"))
            {
                nic.SetValue("NetCfgInstanceId", NetworkInterface.GetAllNetworkInterfaces()[0].Id);
                nic.SetValue("DeviceInstanceID", @"PCI\VEN_10EC&DEV_8168");
                nic.SetValue("IfTypePreStart", 6, RegistryValueKind.DWord);
                nic.SetValue("DriverVersion", "10.1");
                nic.SetValue("RtHwCapability", 8, RegistryValueKind.DWord);
            }
            var manager = NetworkEventManager.Instance;
            try
            {
                manager.NetworkChecker();
                Assert.True(manager.SupportRtkEthWoW);
                string link = await _relay.Login("cus-nic");
                Core.Instance.Setwkp("wpk-1");
                Assert.True(await Core.Instance.WowConfig("uri"));
                Assert.Equal("{PCI\\VEN_10EC&DEV_8168, 10.1}", (string)_relay.Status(link)["wowConfig"]["CardList"]);
                Assert.True(Core.Instance.WowDisable());
                string trace = File.ReadAllText(Path.Combine(_relay.ProgramData, "trace.log"));
                Assert.Contains("[GaltenoAgentService] request 3: 127.0.0.1 wpk-1 ", trace);
                Assert.Contains("[GaltenoAgentService] request 3: disable", trace);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(nics);
                typeof(NetworkEventManager).GetProperty("SupportRtkEthWoW").SetValue(manager, false);
                manager.nicList.Clear();
                await Core.Instance.UpdateCapability(ClientCapability.WakeOnLan);
            }
        }

        [Fact]
        public void ReadRecoverySettingJsonSetsTheUiState()
        {
            Core.Instance.ReadRecoverySettingJson("{\"ui_connected_state\":true}");
            Assert.True(Core.Instance.ui_connected_state);
            Core.Instance.ReadRecoverySettingJson("{\"ui_connected_state\":false}");
            Assert.False(Core.Instance.ui_connected_state);
        }

        [Fact]
        public async Task P2pChannelCarriesThumbnailsDownloadsAndUploadsUntilTheDeviceDisconnects()
        {
            await _relay.Login("cus-p2p");
            string target = Self("cus-p2p");
            string link = Core.Instance.LinkName;
            RuleManager.Instance.AddOrUpdateFMRuleByCusid(_dir, (int)(FileManagerRights.Read | FileManagerRights.Get | FileManagerRights.Add), true, "cus-p2p");
            var data = new byte[500 * 1024];
            new Random(1).NextBytes(data);
            string file = Path.Combine(_dir, "big.bin"), image = Path.Combine(_dir, "pic.png"), into = Path.Combine(_dir, "into");
            File.WriteAllBytes(file, data);
            using (var bmp = new System.Drawing.Bitmap(100, 200)) bmp.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            Directory.CreateDirectory(into);

            Assert.True(await Core.Instance.CheckConnectionAlive(target));
            Assert.True(await Core.Instance.StartSignaling(target, 0));
            Assert.True(RelayServerFixture.WaitUntil(() => SignalingReceiverManager.Instance.IsConnected(link)));
            Assert.True(RelayServerFixture.WaitUntil(() => _relay.Status(link)["signalingInfo"] != null));

            int before = RelayServerFixture.Traced("RemoveTask() --> Error occurs");
            var thumbs = await Core.Instance.StartDownloadThumbnailTask(Core.Instance.CreateTransferThumbnailTask(), new[] { image }, 32, null);
            Assert.Equal((int)FileManagerResult.NO_ERR, thumbs.FileManagerResult);
            Assert.Equal(32, thumbs.ThumbnailReturnInfos.Single().FinalHeight);
            Assert.Equal(before, RelayServerFixture.Traced("RemoveTask() --> Error occurs"));

            Assert.Equal((int)EX_FTMGR_RESULT.SUCCESS, await Core.Instance.StartDownloadTask(Core.Instance.CreateTransferTask(), file, into, null));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(into, "big.bin")));
            File.Move(file, Path.Combine(into, "up.bin"));
            Assert.Equal((int)EX_FTMGR_RESULT.SUCCESS, await Core.Instance.StartUploadTask(Core.Instance.CreateTransferTask(), Path.Combine(into, "up.bin"), _dir, null));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "up.bin")));

            Assert.True(Core.Instance.DisconnectDevice(target));
            Assert.False(SignalingReceiverManager.Instance.IsConnected(link));
            Assert.True(RelayServerFixture.WaitUntil(() => !Core.Instance._signalingSender.IsConnected));
            thumbs = await Core.Instance.StartDownloadThumbnailTask(Core.Instance.CreateTransferThumbnailTask(), new[] { image }, 32, null);
            Assert.Equal((int)FileManagerResult.UDT_CONNECT_ERR, thumbs.FileManagerResult);
        }

        [Fact]
        public async Task PlayStreamingTakesTheP2pChannelWhenItIsUp()
        {
            var streaming = new StreamingTests(_relay);
            try
            {
                Assert.True(await Core.Instance.StartSignaling(RelayServerFixture.TargetInfo("cus-stream", RelayServerFixture.Device), 0));
                Assert.True(RelayServerFixture.WaitUntil(() => SignalingReceiverManager.Instance.IsConnected(Core.Instance.LinkName)));
                var (url, chrome) = await streaming.Play();
                Assert.Equal(streaming.bytes.Skip(1000).Take(200000), StreamingTests.Read("http://127.0.0.1:" + url, 1000, 200999));
                StreamingTests.Close(chrome, url.Split('/').Last());
            }
            finally
            {
                streaming.Dispose();
            }
        }
    }
}
