/*
 * Describes one extension as a name plus the functions its config.json declares; the upgrader
 * finds a Function by its function field and copies the remaining fields into each settings entry
 * that names it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SylaVo.JsonStruct
{
    public class Config
    {
        [JsonProperty(PropertyName = "extensionname")]
        public string name;
        [JsonProperty(PropertyName = "config")]
        public List<Function> functionlist { set; get; }
        /// <summary>
        /// name is the extension folder name, which the upgrader compares exactly with an entry's
        /// type.
        /// </summary>
        public Config(string name, List<Function> function_list)
        {
            this.name = name;
            this.functionlist = function_list;
        }
    }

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
    }
}
