using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.RemoteDesktop.Utility;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using ZACommandWrapper.Connectivity;

namespace TelsaNo.Tests
{
    [Collection("Core")]
    public class AccountTests : IDisposable
    {
        const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";

        readonly RelayServerFixture _relay;

        public AccountTests(RelayServerFixture relay)
        {
            _relay = relay;
        }

        public void Dispose()
        {
            _relay.Logout();
            Core.Instance.SetUUIDCommand(RelayServerFixture.Device);
        }

        [Fact]
        public void RegisterCommandRegistersTheDeviceThenAgainWithTheStoredAccount()
        {
            Assert.Equal(1, Core.Instance.RegisterCommand("cus-reg", "reg@example.com", "ticket", "Tests", "Tests"));
            Assert.Equal(2, Core.Instance.RegisterCommand("Again"));

            var registration = _relay.Status("cus-reg_" + RelayServerFixture.Device)["registration"];
            Assert.Equal("ZA:Again", (string)registration["capp_name"]);
            Assert.Equal("reg@example.com", (string)registration["email"]);
            Assert.Equal(_relay.Url, (string)registration["srvadr"]);
        }

        [Fact]
        public async Task LoginCommandConnectsWithItsCapabilitiesAndServesTheRegisteredHandlers()
        {
            string pairing = null;
            EventHandler onPairing = (s, e) => pairing = (string)s;
            Core.Instance.pairDeviceRequestEvent += onPairing;
            Registry.LocalMachine.CreateSubKey(TerminalServerKey).SetValue("fDenyTSConnections", 1);
            try
            {
                string link = await _relay.Login("cus-login");

                var status = _relay.Status(link);
                Assert.True((bool)status["connected"]);
                Assert.Equal("Support, RemoteDesktop", (string)status["login"]["cap"]);
                Assert.Equal("LoginV1_5Response", (string)JObject.Parse(pairing)["id"]);
                Assert.Contains("\"link_state\":\"True\"", Core.Instance.GetInfo(string.Empty));
                Assert.Equal("none", Core.Instance.GetLoginStatus());

                _relay.Post($"relay/{link}/PairNewDevice", "{\"code\":\"1234\"}");
                Assert.Equal("PairNewDevice", (string)JObject.Parse(pairing)["id"]);
                Assert.Equal("1234", (string)JObject.Parse(pairing)["code"]);
            }
            finally
            {
                Core.Instance.pairDeviceRequestEvent -= onPairing;
                Registry.LocalMachine.CreateSubKey(TerminalServerKey).DeleteValue("fDenyTSConnections");
            }
        }

        [Fact]
        public void CheckAuthorizationCommandTellsWhetherTheDeviceIsTheAccountsRegisteredOne()
        {
            Core.Instance.RegisterCommand("cus-auth", "auth@example.com", "ticket", "Tests", "Tests");

            Assert.Equal(1, Core.Instance.CheckAuthorizationCommand("cus-auth"));
            Assert.Equal(0, Core.Instance.CheckAuthorizationCommand("cus-other"));
        }

        [Fact]
        public async Task UpdateCapabilitySendsTheCapabilitiesWorkedOutAgain()
        {
            string link = await _relay.Login("cus-cap");
            var key = Registry.LocalMachine.CreateSubKey(TerminalServerKey);

            key.SetValue("fDenyTSConnections", 1);
            Assert.True(await Core.Instance.UpdateCapability(ClientCapability.RemoteDesktop));
            Assert.Equal((int)(ClientCapability.Support | ClientCapability.RemoteDesktop), (int)_relay.Status(link)["capability"]);

            key.DeleteValue("fDenyTSConnections");
            Assert.True(await Core.Instance.UpdateCapability(ClientCapability.RemoteDesktop));
            Assert.Equal((int)ClientCapability.Support, (int)_relay.Status(link)["capability"]);
        }

        [Fact]
        public async Task LogoutCommandLogsTheLinkOutAndCloses()
        {
            string link = await _relay.Login("cus-logout");

            await Core.Instance.LogoutCommand();

            Assert.Equal(link, (string)_relay.Status(link)["loggedOut"]);
            Assert.True(RelayServerFixture.WaitUntil(() => !(bool)_relay.Status(link)["connected"]));
            Assert.Equal(string.Empty, Core.Instance.LinkName);
            Assert.Contains("\"link_state\":\"False\"", Core.Instance.GetInfo(string.Empty));
            Assert.Equal(0, Core.Instance.CheckAuthorizationCommand("cus-logout"));
        }

        [Fact]
        public void SetUUIDCommandNamesTheDeviceThatGetInfoReportsAndRegisters()
        {
            Core.Instance.SetUUIDCommand("device-2");

            Assert.Contains("\"uuid\":\"device-2\"", Core.Instance.GetInfo(string.Empty));
            Core.Instance.RegisterCommand("cus-uuid", "uuid@example.com", "ticket", "Tests", "Tests");
            Assert.Equal("device-2", (string)_relay.Status("cus-uuid_device-2")["registration"]["uuid"]);
        }

        [Fact]
        public void SetSSN_IDSplitsTheSerialNumberFromTheVolumeSerial()
        {
            Core.Instance.SetSSN_ID("SN42-none");

            Assert.Equal("SN42-none", Core.Instance.DeviceID);
            Core.Instance.RegisterCommand("cus-ssn", "ssn@example.com", "ticket", "Tests", "Tests");
            Assert.Equal("SN42", (string)_relay.Status("cus-ssn_SN42-none")["registration"]["ssn"]);
        }

        [Fact]
        public async Task GetRandomWaitTimeIsTheConnectorsOnceConnected()
        {
            Assert.Equal(TimeSpan.FromSeconds(2), Core.Instance.GetRandomWaitTime());

            await _relay.Login("cus-wait");

            Assert.InRange(Core.Instance.GetRandomWaitTime(), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
        }

        [Fact]
        public async Task ReconnectAsyncConnectsAgainAfterTheServerClosed()
        {
            string link = await _relay.Login("cus-reconnect");

            _relay.Post("disconnect?link=" + link, string.Empty);
            Assert.True(RelayServerFixture.WaitUntil(() => !Core.Instance.connected_state));

            Assert.True(await Core.Instance.ReconnectAsync());
            Assert.True((bool)_relay.Status(link)["connected"]);
        }

        [Fact]
        public async Task UpdateServerUrlPointsTheNextConnectorAtTheServerGiven()
        {
            Core.Instance.RegisterCommand("cus-url", "url@example.com", "ticket", "Tests", "Tests");
            string noServer = $"http://127.0.0.1:{RelayServerFixture.FreePort()}/";

            Core.Instance.UpdateServerUrl(noServer);
            var failure = await Assert.ThrowsAsync<Exception>(() => Core.Instance.LoginCommand());
            Assert.Equal("Login Exception!", failure.Message);
            Assert.Null(_relay.Status("cus-url_" + RelayServerFixture.Device)["login"].ToObject<object>());

            Core.Instance.StopConnector();
            Core.Instance.UpdateServerUrl(_relay.Url);
            Assert.True(await Core.Instance.LoginCommand());
        }

        [Fact]
        public void StopAgentStatusStopsTheTasksCheckAgentStatusReports()
        {
            Assert.True(RdpTcpProxyServer.Instance.Start(IPAddress.Loopback, 0, "peer-link"));
            Assert.Equal(0x4, Core.Instance.CheckAgentStatus());

            Assert.True(Core.Instance.StopAgentStatus());
            Assert.Equal(0, Core.Instance.CheckAgentStatus());
        }

        [Fact]
        public async Task CheckConnectionAliveTellsWhetherTheTargetIsConnected()
        {
            string link = await _relay.Login("cus-alive");

            Assert.True(await Core.Instance.CheckConnectionAlive(RelayServerFixture.TargetInfo("cus-alive", RelayServerFixture.Device)));
            Assert.False(await Core.Instance.CheckConnectionAlive(RelayServerFixture.TargetInfo("cus-alive", "device-off")));
        }

        [Fact]
        public async Task WithoutRegisterOrLoginTheAccountJobsRefuse()
        {
            var failure = await Assert.ThrowsAsync<Exception>(() => Core.Instance.LoginCommand());
            Assert.Equal("Login Exception!", failure.Message);
            Assert.False(await Core.Instance.UpdateCapability(ClientCapability.RemoteDesktop));
            Assert.Equal(-2, Core.Instance.RegisterCommand(string.Empty, string.Empty, string.Empty, "Tests", "Tests"));
        }
    }
}
