using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SylaVo.Tests
{
    public class SettingUpgradeTests
    {
        const string AeConfig = "[{\"dllpath\":\"ae.dll\",\"function\":\"Zoom\",\"get\":\"GetZoom\",\"set\":\"SetZoom\",\"min\":\"1\",\"max\":\"9\",\"getmin\":\"GMin\",\"getmax\":\"GMax\",\"dial\":\"D\",\"scroll\":\"S\",\"icon\":\"zoom.png\",\"unit\":\"%\"}]";
        const string Template = "{\"name\":\"default\",\"pages\":[{\"name\":\"Photoshop\",\"elements\":[]},{\"name\":\"Premiere\",\"elements\":[]}]}";

        // Copies the built program into a folder of its own with the given Settings/ files, runs it there, and returns the folder.
        static string RunProgram(params (string name, string json)[] settings)
        {
            string dir = Path.Combine(Path.GetTempPath(), "sylavo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Settings"));
            Directory.CreateDirectory(Path.Combine(dir, "Extensions", "After Effects"));
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f).StartsWith("SylaVo.") || Path.GetFileName(f) == "SylaVo" || Path.GetFileName(f) == "Newtonsoft.Json.dll"))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(dir, "Extensions", "After Effects", "config.json"), AeConfig);
            foreach (var s in settings)
                File.WriteAllText(Path.Combine(dir, "Settings", s.name), s.json);
            Start(dir);
            return dir;
        }

        static void Start(string dir)
        {
            using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(dir, "SylaVo")) { WorkingDirectory = dir, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(1, p.ExitCode);
            }
        }

        static JObject Read(string dir, string name) => JObject.Parse(File.ReadAllText(Path.Combine(dir, "Settings", name)));

        [Fact]
        public void MacrokeySettingIsRenamedRefreshedAndCompletedFromTemplate()
        {
            string dir = RunProgram(("MacroKeySetting_default.json", Template),
                ("MacroKeySetting_1.json", "{\"name\":\"mine\",\"pages\":[{\"name\":\"AfterEffects\",\"elements\":[{\"id\":\"1\",\"type\":\"AfterEffects\",\"function\":\"Zoom\"}]}]}"));

            JObject ms = Read(dir, "MacroKeySetting_1.json");
            Assert.Equal(new[] { "After Effects", "Photoshop", "Premiere" }, ms["pages"].Select(p => (string)p["name"]));
            JToken e = ms["pages"][0]["elements"].Single();
            Assert.Equal("After Effects", (string)e["type"]);
            Assert.Equal(new[] { "ae.dll", "GetZoom", "SetZoom", "1", "9", "GMin", "GMax", "D", "S", "zoom.png", "%" },
                new[] { "path", "get", "set", "min", "max", "getmin", "getmax", "dial", "scroll", "icon", "unit" }.Select(k => (string)e[k]));
            Assert.Equal(Template, File.ReadAllText(Path.Combine(dir, "Settings", "MacroKeySetting_default.json")));
        }

        [Fact]
        public void MacrokeyRules_UnknownExtensionKept_MissingFunctionDropped_TemplatePagesAddedOnce()
        {
            string dir = RunProgram(("MacroKeySetting_default.json", Template),
                ("MacroKeySetting_1.json", "{\"name\":\"mine\",\"pages\":[{\"name\":\"photoshop\",\"elements\":[" +
                    "{\"id\":\"1\",\"type\":\"Unknown\",\"function\":\"X\"},{\"id\":\"2\",\"type\":\"After Effects\",\"function\":\"Gone\"}]}]}"));
            Start(dir);

            JObject ms = Read(dir, "MacroKeySetting_1.json");
            Assert.Equal(new[] { "photoshop", "Premiere" }, ms["pages"].Select(p => (string)p["name"]));
            Assert.Equal(new[] { "1" }, ms["pages"][0]["elements"].Select(e => (string)e["id"]));
            Assert.Equal("", (string)ms["pages"][0]["elements"][0]["path"]);
        }

        [Fact]
        public void MacrokeyMissingFunctionDropsOnlyItsOwnExtensionsElement()
        {
            string dir = RunProgram(("MacroKeySetting_default.json", Template),
                ("MacroKeySetting_1.json", "{\"name\":\"mine\",\"pages\":[{\"name\":\"Photoshop\",\"elements\":[" +
                    "{\"id\":\"1\",\"type\":\"After Effects\",\"function\":\"Brush\"},{\"id\":\"2\",\"type\":\"Unknown\",\"function\":\"Brush\"}]}]}"));

            Assert.Equal(new[] { "2" }, Read(dir, "MacroKeySetting_1.json")["pages"][0]["elements"].Select(e => (string)e["id"]));
        }

        [Fact]
        public void DialSettingIsTrimmedGetsPageSinglemodeAndIsRefreshed()
        {
            string zoom = "{\"type\":\"AfterEffects\",\"function\":\"Zoom\",\"left\":[1]}";
            string inner = string.Join(",", Enumerable.Repeat("{\"type\":\"After Effects\",\"function\":\"Zoom\"}", 8));
            string group = "{\"type\":\"Group\",\"function\":\"\",\"contents\":[" + inner + "]}";
            string contents = string.Join(",", new[] { group }.Concat(Enumerable.Repeat(zoom, 8)));
            string dir = RunProgram(("DialSetting_default.json", "{\"singlemode\":\"1\",\"pages\":[]}"),
                ("DialSetting_1.json", "{\"singlemode\":\"1\",\"pages\":[{\"name\":\"AfterEffects\",\"contents\":[" + contents + "],\"singlecontents\":[" + zoom + "]}]}"));

            JObject ds = Read(dir, "DialSetting_1.json");
            Assert.Equal("", (string)ds["singlemode"]);
            JToken page = ds["pages"].Single();
            Assert.Equal(("After Effects", "1", 8), ((string)page["name"], (string)page["singlemode"], page["contents"].Count()));
            Assert.Equal(7, page["contents"][0]["contents"].Count());
            Assert.All(page["contents"][0]["contents"], i => Assert.Equal("ae.dll", (string)i["path"]));
            foreach (JToken c in new[] { page["contents"][1], page["singlecontents"][0] })
                Assert.Equal(("After Effects", "ae.dll", "GetZoom", 0), ((string)c["type"], (string)c["path"], (string)c["get"], c["left"].Count()));
            Assert.Equal("{\"singlemode\":\"1\",\"pages\":[]}", File.ReadAllText(Path.Combine(dir, "Settings", "DialSetting_default.json")));
        }

        [Fact]
        public void DialItemOfUnknownExtensionWithoutInnerContentsIsKeptAndTheRestRefreshed()
        {
            string dir = RunProgram(("DialSetting_1.json", "{\"pages\":[{\"name\":\"p\",\"contents\":[{\"type\":\"Unknown\",\"function\":\"X\"}," +
                "{\"type\":\"After Effects\",\"function\":\"Zoom\"}],\"singlecontents\":[]}]}"));

            JToken contents = Read(dir, "DialSetting_1.json")["pages"][0]["contents"];
            Assert.Equal(("Unknown", "ae.dll"), ((string)contents[0]["type"], (string)contents[1]["path"]));
        }

        [Fact]
        public void DialPageWithoutSinglecontentsIsRefreshed()
        {
            string dir = RunProgram(("DialSetting_1.json", "{\"pages\":[{\"name\":\"p\",\"contents\":[{\"type\":\"After Effects\",\"function\":\"Zoom\"}]}]}"));

            Assert.Equal("ae.dll", (string)Read(dir, "DialSetting_1.json")["pages"][0]["contents"][0]["path"]);
        }
    }
}
