// Stand-in for the BI upload server: decodes the uploads of PayloadUploader and answers with a control JSON.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceTransfer.Uploader;

namespace BIServer
{
    static class Program
    {
        // BIServer <port> <control.json>: prints the settings the client needs, then one line per upload
        static void Main(string[] args)
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            string url = $"http://127.0.0.1:{int.Parse(args[0])}/";
            byte[] control = File.ReadAllBytes(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();

            using (var rsa = new RSACryptoServiceProvider(2048))
            using (var crypto = new CryptoURLHelper())
            {
                Console.WriteLine("wwlinkkey=" + crypto.CreateCode(url));
                Console.WriteLine("aespkey=" + crypto.CreateCode(rsa.ToXmlString(false)));
                string privateKey = rsa.ToXmlString(true);
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        var upload = ProtoBuf.Serializer.Deserialize<BITrackingClientEncryptedData>(context.Request.InputStream);
                        byte[] package = Convert.FromBase64String(upload.Package);
                        string hash = Convert.ToBase64String(SHA256.Create().ComputeHash(package));
                        bool signed = crypto.RSADecrypt(privateKey, upload.Code) == hash;
                        var report = ProtoBuf.Serializer.Deserialize<BITrackingClientReportData>(new MemoryStream(package));
                        var events = report.BITrackingEventGroups.SelectMany(g => g.Client_Events.Select(e =>
                            $"{g.UI_Language}/{g.CallerOSVersion}:{e.EventSubject}/{e.EventAction}/{e.EventPage}/{e.EventCategory}/{e.EventLabel}x{e.EventCount}"));
                        Console.WriteLine($"received track={upload.Track_ID} ver={upload.Track_ProtocolVer} code={(signed ? "ok" : "bad")} "
                            + $"uuid={report.Client_RandomUUID} model={report.Client_DeviceModel} events={string.Join(",", events)}");
                        context.Response.StatusCode = signed ? 200 : 400;
                        if (signed)
                        {
                            context.Response.ContentType = "application/json";
                            context.Response.OutputStream.Write(control, 0, control.Length);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("rejected " + ex.Message);
                        context.Response.StatusCode = 400;
                    }
                    context.Response.Close();
                }
            }
        }
    }
}
