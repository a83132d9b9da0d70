// Example host of 005_BusinessIntelligenceTransfer: does the absent background service's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BusinessIntelligenceTransfer;
using BusinessIntelligenceTransfer.Statistics;
using TellaVik.Statistics.ControlConfig;

namespace BusinessIntelligenceTransfer.Example
{
    public static class Program
    {
        static readonly DateTime _unsaved = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // send <trackId> <uuid> <serialNumber> <model> <productType> <mfgDate> <uapDir> <desktopDir>
        // all <trackId> <uuid> <serialNumber> <model> <productType> <mfgDate>
        // write <dbPath> <serialNumber> <subject> <action> <page> <appId> <category> <label>
        public static int Main(string[] args)
        {
            if (args.Length == 9 && args[0] == "write")
            {
                var status = WriteEvent(args[1], args[2], int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]), args[7], args[8], DateTime.Now);
                Console.WriteLine("write: " + status);
                return status == BIUploadStatus.Success ? 0 : 1;
            }
            if (!((args.Length == 9 && args[0] == "send") || (args.Length == 7 && args[0] == "all")))
            {
                Console.WriteLine("usage: send <trackId> <uuid> <serialNumber> <model> <productType> <mfgDate> <uapDir> <desktopDir>");
                Console.WriteLine("       all <trackId> <uuid> <serialNumber> <model> <productType> <mfgDate>");
                Console.WriteLine("       write <dbPath> <serialNumber> <subject> <action> <page> <appId> <category> <label>");
                return 2;
            }

            BILog.file_output_mode = true;
            BILog.FilePath = Path.GetTempPath();
            BusinessIntelligenceUploader.Context.Init(args[1], args[2], args[3], args[4], int.Parse(args[5]), DateTime.Parse(args[6], CultureInfo.InvariantCulture));
            var manager = BusinessIntelligenceUploader.Context.CreateBIUploadManager();
            var result = args[0] == "send" ? Upload(manager, args[7], args[8]).Result : UploadAll(manager).Result;
            Console.WriteLine(result);
            manager.Dispose();
            return 0;
        }

        public static async Task<string> Upload(BIUploadManager manager, string uapDir, string desktopDir)
        {
            MarkUnsaved(new[] { uapDir });
            var status = await manager.SendBIReportAsync(uapDir, desktopDir);
            return $"send: {status}, upload {(status != BIUploadStatus.Success || await WaitSaved(new[] { uapDir }) ? "ended" : "timed out")}";
        }

        public static async Task<string> UploadAll(BIUploadManager manager)
        {
            var dirs = (manager.GetAllTrackIdAndPath() ?? new Dictionary<string, string>()).Values
                .Where(d => Directory.Exists(d) && Directory.EnumerateFiles(d).Any(f => f.EndsWith(".abi") || f.EndsWith(".bidb"))).ToList();
            MarkUnsaved(dirs);
            var status = await manager.SendBIAllReportAsync();
            return $"all: {status}, upload of {dirs.Count} folder(s) {(await WaitSaved(dirs) ? "ended" : "timed out")}";
        }

        // Send*Async returns when the upload has ended; its last step writes bi.config in the folder.
        static void MarkUnsaved(IEnumerable<string> dirs)
        {
            foreach (var config in dirs.Select(d => Path.Combine(d, ConfigUtils.CONFIG_FILE_NAME)).Where(File.Exists))
            {
                File.SetLastWriteTimeUtc(config, _unsaved);
            }
        }

        static async Task<bool> WaitSaved(IEnumerable<string> dirs)
        {
            var configs = dirs.Select(d => Path.Combine(d, ConfigUtils.CONFIG_FILE_NAME)).ToList();
            for (int i = 0; i < 1200; i++)
            {
                if (configs.All(c => File.Exists(c) && File.GetLastWriteTimeUtc(c) > _unsaved && new FileInfo(c).Length > 0))
                {
                    return true;
                }
                await Task.Delay(100);
            }
            return false;
        }

        public static BIUploadStatus WriteEvent(string dbPath, string serialNumber, int subject, int action, int page, int appId, string category, string label, DateTime clientTime)
        {
            var data = new BIEventData
            {
                GUID = Guid.NewGuid().ToString(),
                ClientTime = clientTime,
                Lang = CultureInfo.CurrentUICulture.Name,
                CallerAppVer = "1.0",
                CallerOSVer = Environment.OSVersion.Version.ToString(),
                CallerServiceVer = "1.0",
                Subject = subject,
                Action = action,
                Page = page,
                AppId = appId,
                Category = category,
                Label = label,
                Count = 1,
                Reserved = string.Empty
            };
            string source = $"{subject};{page};{action};{appId};{category};{label};{clientTime:yyyy-MM-dd HH:mm:ss.fff};{data.CallerAppVer};";
            using (var aes = new AesDesktopEncryptDecrypt(serialNumber))
            {
                data.Hash = aes.Encrypt(source);
            }
            return new SqliteHelper().WriteEventItemSqliteAsync(data, dbPath);
        }
    }
}
