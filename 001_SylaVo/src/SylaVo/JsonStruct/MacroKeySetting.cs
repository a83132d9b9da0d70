/*
 * Models the macro-key settings file: a setting holds pages and each page holds elements bound to
 * extension functions. pageComparer lets the upgrader find template pages whose names, compared
 * without regard to case, are absent from a user file. As in the dial model, extension fields
 * reach JSON through private getter-only wrappers, so a null is written as "" and those keys are
 * not read back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ComponentModel;

namespace SylaVo.JsonStruct
{
    public class MacroKeySetting
    {
        public string name { get; set; }
        public string[] size { get; set; }
        public string enable { get; set; }
        /// <summary>
        /// A missing osd_enable key is filled with "true" when read.
        /// </summary>
        [DefaultValue("true")]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string osd_enable { get; set; }
        public List<page> pages { get; set; }
    }

    public class page
    {
        public string name { get; set; }
        public List<element> elements { get; set; }
        public string enable { get; set; }
    }
    /// <summary>
    /// Equality and hash both use the page name ignoring case, so "photoshop" and "Photoshop" count
    /// as one page; the hash has to agree with Equals for Except to pair them.
    /// </summary>
    public class pageComparer : IEqualityComparer<page>
    {
        public int GetHashCode(page p)
        {
            // A null page hashes to 0 instead of throwing.
            if (p == null)
                return 0;
            else
                return StringComparer.OrdinalIgnoreCase.GetHashCode(p.name);
        }
        public bool Equals(page p1, page p2)
        {
            return p1.name.Equals(p2.name, StringComparison.OrdinalIgnoreCase);
        }
    }


    /// <summary>
    /// One key on a page; type names the extension folder and function names the entry in its
    /// config.json. Unlike dial entries it carries scroll, which the upgrade copies too.
    /// </summary>
    public class element
    {
        public string id { get; set; }
        public string component { get; set; }
        public string[] rect { get; set; }
        public string type { get; set; }
        public string function { get; set; }
        /// <summary>
        /// Private, attribute-marked wrapper serialized under "path"; a null path is written as "".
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
        /// JsonIgnore keeps only the wrapper in the output; the other extension fields below follow
        /// the same pattern.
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
        [JsonProperty("scroll")]
        private string scroll_alter
        {
            get
            {
                return scroll ?? "";
            }
        }
        [JsonIgnore]
        public string scroll { set; get; }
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
    }
}
