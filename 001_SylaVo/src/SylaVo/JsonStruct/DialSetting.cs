/*
 * Models the dial settings file: a setting holds pages, each page holds contents and single
 * contents, and a Content can nest further InnerContents. Missing acceleration and page singlemode
 * keys are filled with their default values when read. The path, get, set and other extension
 * fields reach JSON only through private getter-only wrappers, so a null is written as "" and,
 * with no setter, those keys are not read back from the file; the upgrader copies them in from
 * extension configs.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ComponentModel;

namespace SylaVo.JsonStruct
{
    /// <summary>
    /// 轉盤設定
    /// </summary>
    public class DialSetting
    {
        /// <summary>
        /// 轉盤設定名稱
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 轉盤啟用
        /// </summary>
        public string enable { get; set; }
        /// <summary>
        /// 轉盤模式，綠、藍）
        /// </summary>
        public string mode { get; set; }
        /// <summary>
        /// 轉盤類型（連續、3D Click）
        /// </summary>
        public string physical { get; set; }
        /// <summary>
        /// 轉盤加速度
        /// </summary>
        [DefaultValue("3")]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string acceleration { get; set; }
        /// <summary>
        /// 轉盤效果
        /// </summary>
        public string singlemode { get; set; }
        /// <summary>
        /// 轉盤效果
        /// </summary>
        public List<DialPage> pages { get; set; }
    }

    /// <summary>
    /// 轉盤頁面
    /// </summary>
    public class DialPage
    {
        /// <summary>
        /// 轉盤效果名稱
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 轉盤效果
        /// </summary>
        public List<Content> contents { get; set; }
        /// <summary>
        /// 轉盤單鍵
        /// </summary>
        public List<Content> singlecontents { get; set; }
        /// <summary>
        /// 轉盤顏色
        /// </summary>
        [DefaultValue("0")]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string singlemode { get; set; }
    }

    /// <summary>
    /// 轉盤內層內容
    /// </summary>
    public class InnerContents
    {
        public string customizedkeyid { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public string type { set; get; }
        public string function { get; set; }
        /// <summary>
        /// Serialized under "path" in place of the public property; Json.NET includes this private
        /// member because of the attribute, and writes "" rather than null.
        /// </summary>
        [JsonProperty("path")]
        private string path_alter
        {
            get
            {
                return path ?? "";
            }
        }
        /// <summary>
        /// JsonIgnore leaves only the wrapper above in the output; each field pair below works the
        /// same way.
        /// </summary>
        [JsonIgnore]
        public string path { set; get; }

        [JsonProperty("get")]
        private string get_alter
        {
            get
            {
                return get ?? "";
            }
        }
        [JsonIgnore]
        public string get { set; get; }
        [JsonProperty("set")]
        private string set_alter
        {
            get
            {
                return set ?? "";
            }
        }
        [JsonIgnore]
        public string set { set; get; }
        [JsonProperty("min")]
        private string min_alter
        {
            get
            {
                return min ?? "";
            }
        }
        [JsonIgnore]
        public string min { set; get; }
        [JsonProperty("max")]
        private string max_alter
        {
            get
            {
                return max ?? "";
            }
        }
        [JsonIgnore]
        public string max { set; get; }

        [JsonProperty("getmin")]
        private string getmin_alter
        {
            get
            {
                return getmin ?? "";
            }
        }
        [JsonProperty("getmax")]
        private string getmax_alter
        {
            get
            {
                return getmax ?? "";
            }
        }
        [JsonIgnore]
        public string getmin { set; get; }
        [JsonIgnore]
        public string getmax { set; get; }
        [JsonProperty("dial")]
        private string dial_alter
        {
            get
            {
                return dial ?? "";
            }
        }
        [JsonIgnore]
        public string dial { set; get; }

        /// <summary>
        /// Filled from the matched Function like the other fields; this class has no scroll member,
        /// so a Function's scroll value never reaches dial entries.
        /// </summary>
        [JsonProperty("icon")]
        private string icon_alter
        {
            get
            {
                return icon ?? "";
            }
        }
        [JsonIgnore]
        public string icon { set; get; }

        [JsonProperty("unit")]
        private string unit_alter
        {
            get
            {
                return unit ?? "";
            }
        }
        [JsonIgnore]
        public string unit { set; get; }
        /// <summary>
        /// The dial upgrade resets left and right to empty lists whenever it copies extension
        /// fields into an entry.
        /// </summary>
        public List<int> left { get; set; }
        public List<int> right { get; set; }
    }

    /// <summary>
    /// A top-level dial entry; when its type names no extension, the upgrade treats its contents as
    /// nested items and fills each on its own, and an entry of type "Group" keeps at most seven of
    /// them.
    /// </summary>
    public class Content : InnerContents
    {
        public List<InnerContents> contents { get; set; }
    }
}
