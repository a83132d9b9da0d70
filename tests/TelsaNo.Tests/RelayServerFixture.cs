using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelsaNo.Tests
{
    // Core is one per process: every test that drives it belongs to this collection and shares the fixture.
    [CollectionDefinition("Core")]
    public class CoreCollection : ICollectionFixture<RelayServerFixture>
    {
    }

    // Starts the relay server stand-in (stubs/RelayServer) on 127.0.0.1 and points Core at it through the code's own
    // dbgsetting (dbg_server, dbg_cc) in a ProgramData folder of its own, with the device named "device-1".
    public sealed class RelayServerFixture : IDisposable
    {
        public const string Device = "device-1";

        readonly Process _server;

        public string Url { get; }

        public string ProgramData { get; } = Path.Combine(Path.GetTempPath(), "telsano-" + Guid.NewGuid().ToString("N"));

        public RelayServerFixture()
        {
            string dir = Path.Combine(ProgramData, "BRIVERIA", "BRIVERIA System Control Interface", "LinktoMyBRIVERIA");
            Directory.CreateDirectory(dir);
            _server = StartServer(Path.Combine(ProgramData, "relay.log"), out string url);
            Url = url;
            File.WriteAllText(Path.Combine(dir, "dbgsetting"), new JObject { ["dbg_server"] = Url, ["dbg_cc"] = "TW" }.ToString());
            Environment.SetEnvironmentVariable("ProgramData", ProgramData);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(ProgramData, "registry"));
            Environment.SetEnvironmentVariable("TELSANO_TRACE_LOG", Path.Combine(ProgramData, "trace.log"));
            Environment.SetEnvironmentVariable("TELSANO_PING_HOSTS", "127.0.0.1");
            Core.Instance.SetUUIDCommand(Device);
        }

        // a relay server stand-in process on a free port of 127.0.0.1 (or of address, in the network namespace ns), its request log going to logPath
        public static Process StartServer(string logPath, out string url, string ns = null, string address = null)
        {
            string dll = Built("RelayServer");
            var server = Process.Start(new ProcessStartInfo(ns == null ? "dotnet" : "ip", (ns == null ? "" : $"netns exec {ns} dotnet ") + $"\"{dll}\" {(address == null ? "" : "0 " + address)}") { UseShellExecute = false, RedirectStandardOutput = true });
            var line = server.StandardOutput.ReadLineAsync();
            if (!line.Wait(TimeSpan.FromSeconds(30)) || line.Result == null)
            {
                server.Kill();
                throw new TimeoutException("the relay server stand-in did not start");
            }
            url = line.Result;
            server.StandardOutput.BaseStream.CopyToAsync(File.Create(logPath));
            return server;
        }

        // the path of a program the tests run, as the test project names it
        public static string Built(string name) => typeof(RelayServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == name).Value;

        public JObject Status(string link) => JObject.Parse(new WebClient().DownloadString(Url + "status?link=" + Uri.EscapeDataString(link)));

        public string Post(string pathAndQuery, string body) => new WebClient().UploadString(Url + pathAndQuery, body);

        // registers this device under the account and logs it in; the link's name
        public async Task<string> Login(string cusid)
        {
            Assert.InRange(Core.Instance.RegisterCommand(cusid, cusid + "@example.com", "ticket", "Tests", "Tests"), 1, 2);
            Assert.True(await Core.Instance.LoginCommand());
            return Core.Instance.LinkName;
        }

        // the DeviceInfo JSON that Core.CheckConnectionAlive takes to make a device the jobs' target
        public static string TargetInfo(string cusid, string uuid) => new JObject { ["LinkName"] = $"{cusid}_{uuid}", ["DeviceIdentity"] = new JObject { ["UserId"] = cusid, ["DeviceId"] = uuid } }.ToString();

        // back to no login and no connection, whatever the test left
        public void Logout()
        {
            try
            {
                Core.Instance.LogoutCommand().Wait();
            }
            catch (Exception)
            {
                Core.Instance.StopConnector();
            }
        }

        // a port nothing listens on now
        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // how often Core's trace log (TELSANO_TRACE_LOG) holds the text
        public static int Traced(string text) => Regex.Matches(File.ReadAllText(Environment.GetEnvironmentVariable("TELSANO_TRACE_LOG")), Regex.Escape(text)).Count;

        public static bool WaitUntil(Func<bool> condition)
        {
            return SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10));
        }

        public void Dispose()
        {
            Logout();
            _server.Kill();
            _server.WaitForExit(5000);
            try
            {
                Directory.Delete(ProgramData, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
