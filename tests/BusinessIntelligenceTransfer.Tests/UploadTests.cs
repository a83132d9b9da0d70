using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BusinessIntelligenceTransfer.Example;
using BusinessIntelligenceTransfer.Statistics;
using Dapper;
using Microsoft.Win32;
using Xunit;

namespace BusinessIntelligenceTransfer.Tests
{
    public sealed class BIServerFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "bitests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Received = new List<string>();
        readonly Process _server;

        public BIServerFixture()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            string control = Path.Combine(Root, "control.json");
            File.WriteAllText(control, "{\"ConfigVersion\":1,\"UploadPeriod\":1,\"Blacklisted\":{\"Subjects\":[99],\"TrackIds\":[],\"Models\":[]},\"IsBlockedUUID\":false}");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BIServer.exe");
            _server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} \"{control}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BRIVERIA\BIConfig");
            for (int i = 0; i < 2; i++)
            {
                string[] setting = _server.StandardOutput.ReadLine().Split(new[] { '=' }, 2);
                key.SetValue(setting[0], setting[1]);
            }
            new Thread(() => { string line; while ((line = _server.StandardOutput.ReadLine()) != null) lock (Received) Received.Add(line); }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _server.Kill();
            Directory.Delete(Root, true);
        }
    }

    public class UploadTests : IClassFixture<BIServerFixture>
    {
        const string Sn = "SN12345678";
        const string Config = "{\"UI_Language\":\"en-US\",\"UAP_Version\":\"1.0\",\"Service_Version\":\"1.0\",\"CallerOSVersion\":\"10.0\"}";
        readonly BIServerFixture _f;
        string _result;

        public UploadTests(BIServerFixture f)
        {
            _f = f;
            BusinessIntelligenceUploader.Context.Init(Track("TestTrack"), "uuid-1", Sn, "UX123", 1, new DateTime(2024, 1, 1));
        }

        static string Track(string id) => (id.Sum(c => c) & 0xff).ToString("X2") + id;

        string Folder() => Directory.CreateDirectory(Path.Combine(_f.Root, Guid.NewGuid().ToString("N"))).FullName;

        static string Abi(string dir, string ext, int ageDays, params int[] subjects) =>
            Abi(dir, ext, ageDays, Config, subjects.Select(s => (s, 1)).ToArray());

        static string Abi(string dir, string ext, int ageDays, string config, params (int subject, int page)[] events)
        {
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ext);
            using (var aes = new AesDesktopEncryptDecrypt(Sn))
            {
                File.WriteAllText(path, aes.Encrypt(config) + string.Concat(events.Select(e => aes.Encrypt(
                    $"{{\"EventSubject\":{e.subject},\"EventCategory\":\"cat\",\"EventAppID\":1,\"EventAction\":1,\"EventPage\":{e.page},\"EventCount\":1,\"EventLabel\":\"lab\"}}"))));
            }
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-ageDays));
            return path;
        }

        List<string> Sent(Func<string> upload)
        {
            int before;
            lock (_f.Received) before = _f.Received.Count;
            _result = upload();
            Assert.EndsWith("ended", _result);
            Thread.Sleep(300);
            lock (_f.Received) return _f.Received.Skip(before).ToList();
        }

        List<string> Send(string dir) =>
            Sent(() => Program.Upload(BusinessIntelligenceUploader.Context.CreateBIUploadManager(), dir, Path.Combine(dir, "desktop")).Result);

        [Fact]
        public void AbiUploadMergesCountsAndDeletesFile()
        {
            string dir = Folder();
            string abi = Abi(dir, ".abi", 0, 9, 10, 9);
            var sent = Send(dir);
            Assert.Single(sent);
            Assert.Contains("track=TestTrack ver=4.0a code=ok", sent[0]);
            Assert.Contains("en-US/10.0:9/1/1/cat/labx2,en-US/10.0:10/1/1/cat/labx1", sent[0]);
            Assert.False(File.Exists(abi));
        }

        [Fact]
        public void DisposingOneManagerLeavesTheOthersUploading()
        {
            BusinessIntelligenceUploader.Context.CreateBIUploadManager().Dispose();
            string dir = Folder();
            Abi(dir, ".abi", 0, 9);
            Assert.Single(Send(dir));
        }

        [Fact]
        public void BidbUploadSendsBatchesOf30AndDeletesRows()
        {
            string dir = Folder(), db = Path.Combine(dir, "events.bidb");
            for (int i = 0; i < 31; i++)
            {
                Assert.Equal(BIUploadStatus.Success, Program.WriteEvent(db, Sn, 9, 1, 1, 1, "cat", "label" + i, DateTime.Now));
            }
            var sent = Send(dir);
            Assert.Equal(2, sent.Count);
            Assert.All(sent, s => Assert.Contains("ver=4.0 code=ok", s));
            Assert.Equal(31, sent.Sum(s => s.Split(',').Length));
            Assert.Empty(Rows(db));
        }

        [Fact]
        public void SendWhileAnotherUploadsLeavesItsFileListAlone()
        {
            string first = Folder(), second = Folder();
            for (int i = 0; i < 5; i++)
            {
                Abi(first, ".abi", 0, 9);
                Abi(second, ".abi", 0, 10);
            }
            var manager = BusinessIntelligenceUploader.Context.CreateBIUploadManager();
            int before;
            lock (_f.Received) before = _f.Received.Count;
            var upload = manager.SendBIReportAsync(first, first);
            SpinWait.SpinUntil(() => { lock (_f.Received) return _f.Received.Count > before; }, 10000);
            Assert.Equal(BIUploadStatus.Success, manager.SendBIReportAsync(second, second).Result);
            Assert.Equal(BIUploadStatus.Success, upload.Result);
            Assert.Empty(Directory.GetFiles(first, "*.abi"));
            Assert.Empty(Directory.GetFiles(second, "*.abi"));
        }

        [Fact]
        public void AllFoldersUploadWithTheirRegisteredTrackIds()
        {
            foreach (var id in new[] { "TrackA", "TrackB" })
            {
                RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BRIVERIA\BIConfig\" + id);
                key.SetValue("folder", Folder());
                key.SetValue("trackid", Track(id));
                Abi((string)key.GetValue("folder"), ".abi", 0, 9);
            }
            var sent = Sent(() => Program.UploadAll(BusinessIntelligenceUploader.Context.CreateBIUploadManager()).Result);
            Assert.Equal(new[] { "track=TrackA", "track=TrackB" }, sent.Select(s => s.Split(' ')[1]).OrderBy(s => s));
        }

        [Fact]
        public void AllFoldersReturnTheUploadResult()
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BRIVERIA\BIConfig\TrackC");
            key.SetValue("folder", Folder());
            key.SetValue("trackid", Track("TrackC"));
            Abi((string)key.GetValue("folder"), ".abi", 0, 9);
            Assert.Single(Sent(() => Program.UploadAll(BusinessIntelligenceUploader.Context.CreateBIUploadManager()).Result));
            Assert.StartsWith("all: Success,", _result);
        }

        [Fact]
        public void WriterAddsToTheSameEventWithinTenMinutes()
        {
            string db = Path.Combine(Folder(), "events.bidb");
            DateTime t = DateTime.Now;
            foreach (int minutes in new[] { 0, 5, 11 })
            {
                Program.WriteEvent(db, Sn, 9, 1, 1, 1, "cat", "lab", t.AddMinutes(minutes));
            }
            Assert.Equal(new[] { 2, 1 }, Rows(db).OrderBy(r => r.ClientTime).Select(r => r.Count));
        }

        [Fact]
        public void BlacklistedSubjectIsNotSentAfterTheServerSaidSo()
        {
            string dir = Folder();
            Abi(dir, ".abi", 0, 99, 9);
            Assert.Contains(":99/", Send(dir).Single());
            Abi(dir, ".abi", 0, 99, 9);
            string second = Send(dir).Single();
            Assert.DoesNotContain(":99/", second);
            Assert.Contains(":9/", second);
        }

        [Fact]
        public void EventWithPageZeroAndGroupWithoutOsVersionAreNotSent()
        {
            string dir = Folder();
            Abi(dir, ".abi", 0, Config, (9, 1), (10, 0));
            Abi(dir, ".abi", 0, Config.Replace("10.0", ""), (11, 1));
            string sent = string.Concat(Send(dir));
            Assert.Contains(":9/1/1/", sent);
            Assert.DoesNotContain(":10/", sent);
            Assert.DoesNotContain(":11/", sent);
        }

        [Fact]
        public void RecordsThatDoNotParseAreSkippedAndTheRestIsSent()
        {
            string dir = Folder();
            string abi = Abi(dir, ".abi", 0, "{\"UI_Language\":", (10, 1));
            string good = Abi(dir, ".abi", 0, 9);
            using (var aes = new AesDesktopEncryptDecrypt(Sn))
            {
                File.AppendAllText(abi, File.ReadAllText(good) + aes.Encrypt("{\"EventSubject\":"));
            }
            File.Delete(good);
            string sent = Send(dir).Single();
            Assert.Contains("en-US/10.0:9/1/1/cat/labx1", sent);
            Assert.DoesNotContain(":10/", sent);
        }

        [Fact]
        public void BadTrackIdChecksumDeletesFileUnsent()
        {
            BusinessIntelligenceUploader.Context.Init("00TestTrack", "uuid-1", Sn, "UX123", 1, new DateTime(2024, 1, 1));
            string dir = Folder();
            string abi = Abi(dir, ".abi", 0, 9);
            Assert.Empty(Send(dir));
            Assert.False(File.Exists(abi));
        }

        [Fact]
        public void FailedUploadIsWhatSendReturns()
        {
            BusinessIntelligenceUploader.Context.Init("00TestTrack", "uuid-1", Sn, "UX123", 1, new DateTime(2024, 1, 1));
            string dir = Folder();
            Abi(dir, ".abi", 0, 9);
            Send(dir);
            Assert.StartsWith("send: Fail,", _result);
        }

        [Theory]
        [InlineData(".abi", 100, 0, "Success", false, false)]
        [InlineData(".abi", 200, 0, "FileNotExisted", false, false)]
        [InlineData(".abi", 0, 52428800, "FileNotExisted", false, false)]
        [InlineData(".rcd", 0, 0, "NoRecords", false, true)]
        [InlineData(".rcd", 2, 0, "Success", true, false)]
        public void AgeAndSizeLimits(string ext, int ageDays, long size, string status, bool sent, bool kept)
        {
            string dir = Folder();
            string file = Abi(dir, ext, ageDays, 9);
            if (size > 0)
            {
                using (var stream = File.OpenWrite(file)) stream.SetLength(size);
            }
            Assert.Equal(sent, Send(dir).Count == 1);
            Assert.StartsWith($"send: {status},", _result);
            Assert.Equal(kept, File.Exists(file));
            Assert.Empty(Directory.GetFiles(dir, "*.abi"));
        }

        static List<BIEventData> Rows(string db)
        {
            using (var conn = new System.Data.SQLite.SQLiteConnection("data source=" + db))
            {
                return conn.Query<BIEventData>("SELECT * FROM BIData").ToList();
            }
        }
    }
}
