using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace ObmeRix.Setting
{
    /// <summary>
    /// Holds a uuid and a title name. When marshaled to unmanaged code, each string is laid out
    /// inline as a fixed 260-character buffer, so longer strings are cut short.
    /// </summary>
    internal struct SettingGetInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string uuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string titleName;
    }
}
