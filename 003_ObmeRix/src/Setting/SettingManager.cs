/*
 * Defines the JSON data model for dial and macro-key settings, along with static helpers that look
 * up function metadata and push the current macro-key setting to an agent window. WriteSetting
 * serializes the shared GlobalVariable.macrokey_setting into a string, wraps it in a SettingInfo
 * envelope and passes the result to Utility.SendMessageTimeoutWithResult. GetFunctionFromConfig
 * finds entries in GlobalVariable.support_function_setting, and those entries fill new element
 * objects. The field names, attributes and constructors of those objects decide how Json.NET reads
 * and writes the layout. Display names and icons come from application resources, under keys built
 * from a function type and id.
 */
using ObmeRix.Manager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ObmeRix.Setting
{
    /// <summary>
    /// Envelope sent to the agent when settings are applied. dial_setting and macrokey_setting
    /// carry JSON text that is nested as a plain string, so a receiver has to parse twice to reach
    /// the setting objects.
    /// </summary>
    class SettingInfo
    {
        /// <summary>
        /// Serialized under the key "dial" rather than the field name. The three uuid and guid
        /// fields keep their field names as JSON keys.
        /// </summary>
        [JsonProperty(PropertyName = "dial")]
        public string dial_setting;
        [JsonProperty(PropertyName = "macrokey")]
        public string macrokey_setting;
        public string dial_uuid;
        public string macrokey_uuid;
        public string guid;
    }

    /// <summary>
    /// Name and icon pair resolved from application resources. funcName starts as "", so a failed
    /// lookup still yields a non-null name.
    /// </summary>
    public class FunctionData
    {
        public ImageSource image { get; set; }
        public string funcName { get; set; } = "";
    }


    class SettingManager
    {
        /// <summary>
        /// Only the macro-key part is filled; the dial fields and guid are sent as empty strings.
        /// The macro-key setting is serialized first, and that text becomes a string field of the
        /// envelope, so its quotes are escaped in the outer JSON. Returns false when no agent
        /// window exists, when the agent answers zero, or when the one-second wait ends, because in
        /// all three cases result stays IntPtr.Zero.
        /// </summary>
        public static bool WriteSetting() //for apply button
        {
            string macroKeyJson = JsonConvert.SerializeObject(new SettingInfo
            {
                dial_setting = "",
                macrokey_setting = JsonConvert.SerializeObject(GlobalVariable.macrokey_setting),
                dial_uuid = "",
                macrokey_uuid = GlobalVariable.macrokey_setting.name,
                guid = "",
            });

            IntPtr result = IntPtr.Zero;
            Utility.SendMessageTimeoutWithResult(Utility.AgentClassName, (int)Utility.AgentFunctionId.ApplySetting, macroKeyJson, out result);
            LogManager.Log("Apply result:" + result.ToString());
            // Any nonzero reply value counts as success; the value itself is only logged.
            if (result != IntPtr.Zero)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Looks up two resources, "{type}_{id}_Name" and "{type}_{id}_Icon". For type "3" and id
        /// "7" these are "3_7_Name" and "3_7_Icon".
        /// </summary>
        public static FunctionData GetFunctionDataByTypeAndID(string function_type, string function_id)
        {
            FunctionData functionData = new FunctionData();
            // FindResource throws when a key is absent, and the casts throw on a resource of the
            // wrong type; the exception is only logged. If the name resolves but the icon fails,
            // the result keeps the name and a null image. If the name fails, the icon is not
            // attempted.
            try
            {
                string nameKey = string.Format("{0}_{1}_Name", function_type, function_id);
                string iconKey = string.Format("{0}_{1}_Icon", function_type, function_id);

                functionData.funcName = (string)Application.Current.FindResource(nameKey);
                functionData.image = (ImageSource)Application.Current.FindResource(iconKey);
            }
            catch (Exception ex)
            {
                LogManager.Log(ex.Message);
            }

            return functionData;
        }

        /// <summary>
        /// Builds the same name key as GetFunctionDataByTypeAndID, so the two formats must change
        /// together.
        /// </summary>
        public static string GetFunctionResourceKey(string function_type, string function_id)
        {
            return string.Format("{0}_{1}_Name", function_type, function_id);
        }

        /// <summary>
        /// Walks every config and every function in list order and returns the first function whose
        /// owning config name equals extension_name and whose function field equals id. Both
        /// comparisons are ordinal and case-sensitive. Returns null when nothing matches or the
        /// list is empty.
        /// </summary>
        public static Function GetFunctionFromConfig(string extension_name, string id)
        {
            foreach (Config config in GlobalVariable.support_function_setting)
            {
                foreach (Function function in config.functionlist)
                {
                    if (config.name == extension_name && function.function == id)
                    {
                        return function;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// supporttype is a comma-separated list compared as text. "1,3,5" with type 3 splits into
        /// "1", "3", "5" and matches "3". Entries are not trimmed, so "1, 3" yields " 3", and type
        /// 3 does not match.
        /// </summary>
        public static bool IsSupportFunction(string supporttype, int type)
        {
            string[] support = supporttype.Split(',');

            if (support.Contains(type.ToString()))
                return true;
            else
                return false;
        }
    }


    /// <summary>
    /// One extension's entry in the supported-function list. JSON "extensionname" maps to name and
    /// "config" maps to functionlist. The constructor sets empty defaults, so a JSON object lacking
    /// these keys still leaves name as "" and a usable list.
    /// </summary>
    public class Config
    {
        [JsonProperty(PropertyName = "extensionname")]
        public string name;
        [JsonProperty(PropertyName = "config")]
        public List<Function> functionlist { get; set; }
        public Config()
        {
            name = "";
            functionlist = new List<Function>();
        }
    }

    /// <summary>
    /// Function metadata read from JSON under the field names as written. Every value, min and max
    /// included, is kept as a string and copied unchanged into element by its drag-and-drop
    /// constructor.
    /// </summary>
    public class Function
    {
        public string dllpath;
        public string function;
        public string set;
        public string get;
        public string min;
        public string max;
        public string getmin;
        public string getmax;
        public string dial;
        public string scroll;
        public string icon;
        public string unit;
        public string supporttype;

    }


    /// <summary>
    /// Dial layout made of named pages. Each page holds Content items, and each Content may hold
    /// one more level of InnerContents; nesting stops there because InnerContents has no child
    /// list.
    /// </summary>
    public class DialSetting
    {
        public string name { get; set; }
        public List<DialPage> pages { get; set; }
        public DialSetting()
        {
            this.name = "";
            pages = new List<DialPage>();
        }

    }

    public class DialPage
    {
        public string name { get; set; }
        public List<Content> contents { get; set; }
        public DialPage(string pageName)
        {
            this.name = pageName;
            contents = new List<Content>();
        }
    }

    public class InnerContents
    {
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string function { get; set; }
        public string path { get; set; }
        public string get { get; set; }
        public string set { get; set; }
        public string min { get; set; }
        public string max { get; set; }
        public string getmin { get; set; }
        public string getmax { get; set; }
        public string dial { get; set; }
        public string icon { get; set; }
        public string unit { get; set; }
        /// <summary>
        /// Every descriptor string starts as "", while id, name and type stay null until assigned.
        /// </summary>
        public InnerContents()
        {
            function = "";
            path = "";
            get = "";
            set = "";
            min = "";
            max = "";
            getmin = "";
            getmax = "";
            dial = "";
            icon = "";
            unit = "";
        }
    }

    /// <summary>
    /// The base constructor runs first, so a Content has the same "" defaults plus an empty child
    /// list.
    /// </summary>
    public class Content : InnerContents
    {
        public List<InnerContents> contents { get; set; }
        public Content()
        {
            contents = new List<InnerContents>();
        }
    }


    #region for MacroKey

    #region sub-structure

    /// <summary>
    /// Root of the macro-key layout. size holds width and height as strings, taken from the
    /// GlobalVariable defaults at construction time. The enable flags are the strings "true" or
    /// "false" rather than booleans.
    /// </summary>
    [Serializable]
    public class MacroKeySetting : ICloneable
    {
        public string name { get; set; }
        public string[] size { get; set; }
        public string enable { get; set; }
        public string osd_enable { get; set; }
        public List<page> pages { get; set; }

        public MacroKeySetting()
        {
            name = "";
            size = new string[] { GlobalVariable.default_width.ToString(), GlobalVariable.default_height.ToString() };
            enable = "true";
            osd_enable = "true";
            pages = new List<page>();
        }

        /// <summary>
        /// Deep copy by a Json.NET round trip, so nested pages and elements become new objects
        /// rather than shared references. The check passes for this class because of
        /// [Serializable]; a derived type lacking the attribute would get null back.
        /// </summary>
        public object Clone()
        {
            if (this.GetType().IsSerializable)
            {
                string json = JsonConvert.SerializeObject(this);
                return JsonConvert.DeserializeObject(json, this.GetType());
            }

            return null;
        }
    }

    /// <summary>
    /// One page of macro-key elements; enable is a string flag like the one on MacroKeySetting.
    /// </summary>
    [Serializable]
    public class page
    {

        public string name { get; set; }
        public List<element> elements { get; set; }
        /// <summary>
        /// With Populate, Json.NET sets enable to "true" when a page's JSON has no "enable" key.
        /// The constructor gives pages built in code the same value.
        /// </summary>
        [System.ComponentModel.DefaultValueAttribute("true"), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string enable { get; set; }

        public page()
        {
            elements = new List<element>();
            enable = "true";
        }
    }

    /// <summary>
    /// One control placed on a macro-key page. rect holds x, y, width and height as strings.
    /// </summary>
    [Serializable]
    public class element
    {
        public string id { get; set; }
        public string component { get; set; }
        public string[] rect { get; set; }
        public string type { get; set; }
        public string function { get; set; }
        public string path { get; set; }
        public string get { get; set; }
        public string set { get; set; }
        /// <summary>
        /// The members carrying DefaultValue("") with Populate become "" when missing from JSON.
        /// id, component, rect, type, function, path, get and set stay null when missing.
        /// </summary>
        [System.ComponentModel.DefaultValueAttribute(""), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string min { get; set; }
        [System.ComponentModel.DefaultValueAttribute(""), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string max { get; set; }
        [System.ComponentModel.DefaultValueAttribute(""), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string getmin { get; set; }
        [System.ComponentModel.DefaultValueAttribute(""), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string getmax { get; set; }
        [System.ComponentModel.DefaultValueAttribute(""), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string dial { get; set; }
        [System.ComponentModel.DefaultValueAttribute(""), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string scroll { get; set; }
        public string icon { get; set; }
        [System.ComponentModel.DefaultValueAttribute(""), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string unit { get; set; }

        /// <summary>
        /// Parameterless constructor used by the deserializer. icon is set here because it has no
        /// default attribute of its own.
        /// </summary>
        public element()
        {
            icon = "";
        }

        //for create AddFunctionComponent
        public element(MacrokeyComponentType component, string id, int x, int y, int width, int height)
        {
            // ToString("D") stores the enum's integer value as decimal text, so component holds a
            // digit string rather than the member name. Every function field starts empty until a
            // function is assigned.
            this.id = id;
            this.component = component.ToString("D");

            // For x 10, y 20, width 100 and height 50 this gives {"10", "20", "100", "50"}.
            this.rect = new string[] { x.ToString(), y.ToString(), width.ToString(), height.ToString() };
            this.type = "";
            this.function = "";
            this.path = "";
            this.get = "";
            this.set = "";
            this.min = "";
            this.max = "";
            this.getmin = "";
            this.getmax = "";
            this.dial = "";
            this.scroll = "";
            this.icon = "";
            this.unit = "";
        }

        //for create PositionFunctionComponent(dial and wheel) via drag&drop
        public element(MacrokeyComponentType component, string id, string[] rect, ComboItemData data)
        {
            this.id = id;
            this.component = component.ToString("D");

            // The caller's array is stored as the same reference, so later writes to that array
            // also change this element's rect.
            this.rect = rect;
            this.type = data.function_type;
            this.function = data.function;
            // The function_type and function pair must exist in
            // GlobalVariable.support_function_setting, because f is dereferenced directly below.
            // Each descriptor field is copied from that Function, so the element reflects the
            // config at creation time.
            Function f = SettingManager.GetFunctionFromConfig(data.function_type, data.function);
            this.path = f.dllpath;
            this.get = f.get;
            this.set = f.set;
            this.min = f.min;
            this.max = f.max;
            this.getmin = f.getmin;
            this.getmax = f.getmax;
            this.dial = f.dial;
            this.scroll = f.scroll;
            this.icon = f.icon;
            this.unit = f.unit;
        }
    }

    #endregion

    #region for Merge version
    /// <summary>
    /// Resolves each type by joining the type name and assembly name into "TypeName, AssemblyName"
    /// and handing that to Type.GetType, which returns null when the type cannot be found.
    /// </summary>
    [Serializable]
    public sealed class PreMergeToMergedDeserializationBinder : System.Runtime.Serialization.SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            return Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
        }
    }
    #endregion
    #endregion
}
