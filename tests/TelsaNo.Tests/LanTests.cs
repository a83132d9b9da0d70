using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelsaNo.Tests
{
    // The LAN jobs (TCP streaming, StartTcpProxy) listen on the signaling channel's LAN endpoint: each test runs the
    // example host (device and client at once) in a network namespace of its own, where a veth pair's address is the
    // relay server's host and so the STUN server's (coturn), as SignalingProcHandler and StartSignaling take it.
    public sealed class LanTests : IDisposable
    {
        const string Address = "10.77.0.1";
        readonly string ns = "telsano-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly string dir = Path.Combine(Path.GetTempPath(), "telsano-lan-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> processes = new List<Process>();
        readonly BlockingCollection<string> output = new BlockingCollection<string>();
        readonly string server;

        public LanTests()
        {
            try
            {
                foreach (var command in new[] { $"netns add {ns}", $"-n {ns} link add tn0 type veth peer name tn1", $"-n {ns} addr add {Address}/24 dev tn0",
                                                $"-n {ns} link set lo up", $"-n {ns} link set tn0 up", $"-n {ns} link set tn1 up" })
                {
                    Assert.Equal(0, Ip(command).code);
                }
                string settings = Path.Combine(dir, "BRIVERIA", "BRIVERIA System Control Interface", "LinktoMyBRIVERIA");
                Directory.CreateDirectory(settings);
                processes.Add(RelayServerFixture.StartServer(Path.Combine(dir, "relay.log"), out server, ns, Address));
                File.WriteAllText(Path.Combine(settings, "dbgsetting"), new JObject { ["dbg_server"] = server, ["dbg_cc"] = "TW" }.ToString());
                Start($"turnserver -n --listening-ip={Address} --listening-port=3478 --no-tls --no-dtls --no-cli --stun-only --log-file={dir}/turn.log");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            }
            foreach (var pid in Ip($"netns pids {ns}").stdout.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try { var process = Process.GetProcessById(int.Parse(pid)); process.Kill(); process.WaitForExit(5000); } catch (ArgumentException) { } catch (InvalidOperationException) { } // gone before or while it is killed
            }
            Ip($"netns del {ns}");
            Directory.Delete(dir, true);
        }

        // ip with these arguments, bounded; its exit code and output
        static (int code, string stdout) Ip(string args)
        {
            using (var ip = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var stdout = ip.StandardOutput.ReadToEndAsync();
                Assert.True(ip.WaitForExit(20000), "ip " + args);
                return (ip.ExitCode, stdout.Result);
            }
        }

        // starts a program inside the namespace, its output lines going to output
        void Start(string command)
        {
            var info = new ProcessStartInfo("ip", $"netns exec {ns} {command}") { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["ProgramData"] = dir;
            info.EnvironmentVariables["TMPDIR"] = dir;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            info.EnvironmentVariables["TELSANO_TRACE_LOG"] = Path.Combine(dir, "trace.log");
            info.EnvironmentVariables["TELSANO_PING_HOSTS"] = "127.0.0.1";
            info.EnvironmentVariables["PATH"] = dir + ":" + info.EnvironmentVariables["PATH"];
            var process = Process.Start(info);
            processes.Add(process);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) output.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        // the example host logged in as device-1 of cus1, its own target over a P2P signaling channel, then the verbs
        void Example(string verbs) => Start($"mono {RelayServerFixture.Built("Example")} uuid device-1 register cus1 me@example.com ticket MyPC Example " +
                                            $"rdpenable true login share {dir} Get true cus1 checkalive cus1 device-1 signaling cus1 device-1 {verbs}");

        Match Wait(string pattern)
        {
            while (output.TryTake(out string line, 30000))
            {
                var match = Regex.Match(line, pattern);
                if (match.Success)
                {
                    return match;
                }
            }
            throw new TimeoutException(pattern);
        }

        string Script(string name, string text)
        {
            File.WriteAllText(Path.Combine(dir, name), text);
            Process.Start("chmod", $"+x {dir}/{name}").WaitForExit();
            return Path.Combine(dir, name);
        }

        [Fact]
        public void PlayStreamingOnTheLanGoesThroughTheDevicesTcpProxyUntilThePlayerStops()
        {
            var bytes = new byte[300000];
            new Random(9).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(dir, "movie.mp4"), bytes);
            Script("chrome", "#!/bin/sh\ncat \"$3\"\nexec sleep 5\n");
            Example($"play {dir}/movie.mp4 serve 20");
            Wait("^signaling: True$");
            var page = Wait($@"https://({Regex.Escape(Address)}:\d+)/Streaming/Play/([\w-]+)");
            var read = Ip($"netns exec {ns} curl -sf -o {dir}/read.mp4 http://{page.Groups[1]}/Streaming/Play/{page.Groups[2]}");
            Assert.Equal(0, read.code);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "read.mp4")));
            // the player's exit stops the stream by its channel type (TCP): the device closes the proxy
            Assert.True(SpinWait.SpinUntil(() => Ip($"netns exec {ns} curl -s http://{page.Groups[1]}/").code == 7, 20000));
        }

        [Fact]
        public void StartTcpProxyThroughTheRdpHandlerCarriesBytesToTheRdpPortAndBack()
        {
            Start("python3 " + Script("echo.py", "import socketserver as s\ns.ThreadingTCPServer.allow_reuse_address = 1\n" +
                "e = s.ThreadingTCPServer(('127.0.0.1', 3389), type('E', (s.StreamRequestHandler,), {'handle': lambda h: [h.wfile.write(b) for b in iter(lambda: h.request.recv(8192), b'')]}))\nprint('echo ready', flush=True)\ne.serve_forever()\n"));
            Wait("^echo ready$");
            Example($"rdptcp {server} serve 20");
            var port = Wait(@"^rdptcp: Ready (\d+)$").Groups[1];
            var echo = Ip($"netns exec {ns} python3 " + Script("client.py", $"import socket, sys\ns = socket.create_connection(('{Address}', {port}))\n" +
                "s.sendall(b'hello rdp')\nsys.stdout.write(s.makefile('rb').read(9).decode())\n"));
            Assert.Equal("hello rdp", echo.stdout);
        }
    }
}
