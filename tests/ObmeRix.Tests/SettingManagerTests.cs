using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObmeRix;
using ObmeRix.Setting;
using Xunit;

public class SettingManagerTests
{
    [Fact]
    public void DraggedFunction_TakesItsConfigFromTheExtension()
    {
        GlobalVariable.support_function_setting = new List<Config>
        {
            new Config { name = "Photoshop", functionlist = { new Function { function = "3", dllpath = "ps.dll", get = "GetZoom", set = "SetZoom", unit = "%" } } },
            new Config { name = "System", functionlist = { new Function { function = "3", dllpath = "sys.dll" } } },
        };
        var e = new element(MacrokeyComponentType.Scroll, "7", new[] { "0", "0", "4", "4" },
            new ComboItemData { function_type = "System", function = "3" });

        Assert.Equal(new[] { "System", "3", "sys.dll", "4" }, new[] { e.type, e.function, e.path, e.component });
        Assert.Equal("SetZoom", SettingManager.GetFunctionFromConfig("Photoshop", "3").set);
        Assert.Null(SettingManager.GetFunctionFromConfig("Photoshop", "4"));
        Assert.Equal("System_3_Name", SettingManager.GetFunctionResourceKey("System", "3"));
    }

    [Theory]
    [InlineData("1,2,5", 2, true)]
    [InlineData("1,2,5", 3, false)]
    [InlineData("12", 1, false)]
    public void IsSupportFunction_MatchesWholeTypes(string supporttype, int type, bool expected)
    {
        Assert.Equal(expected, SettingManager.IsSupportFunction(supporttype, type));
    }

    [Fact]
    public void WriteSetting_SendsMacrokeyEnvelopeToAgent()
    {
        GlobalVariable.macrokey_setting = new MacroKeySetting { name = "mk-uuid", osd_enable = "false" };
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Record.Exception(() => SettingManager.WriteSetting());
        }
        finally
        {
            Console.SetOut(console);
        }

        string line = output.ToString().Split('\n').First(l => l.Contains("className = BriveriaDialAgent, functionId = 1,"));
        int start = line.IndexOf("data = ") + 7;
        var envelope = JObject.Parse(line.Substring(start, line.LastIndexOf(", id = 0") - start));
        Assert.Equal("", (string)envelope["dial"]);
        Assert.Equal("mk-uuid", (string)envelope["macrokey_uuid"]);
        var sent = JsonConvert.DeserializeObject<MacroKeySetting>((string)envelope["macrokey"]);
        Assert.Equal(new[] { "mk-uuid", "false", "32", "8" }, new[] { sent.name, sent.osd_enable, sent.size[0], sent.size[1] });
    }
}
