using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;


namespace BusinessIntelligenceTransfer.Uploader
{
    public static class CommonUtils
    {
        // BI key defination
        public const int OS_VERSION_LEN = 64;
        public const int CATEGORY_LEN = 1024;
        public const int DEVICE_UUID_LEN = 70;
        public const int MODEL_LEN = 64;

        // bios Manufacturer name
        public const string MANUFACTURER_TAG = "obrodor";

        public static readonly Dictionary<int, string> _serverRegMap = new Dictionary<int, string>() {
            { (int)BIServerType.WW,  "WW" },
            { (int)BIServerType.China,  "CN" },
        };

        public static string GetSystemTimeZone()
        {
            var ret = string.Empty;
            try
            {
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey key = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\TimeZoneInformation");
                if (key != null)
                {
                    ret = key.GetValue("TimeZoneKeyName").ToString();
                }
            }
            catch (Exception) { }

            return ret;
        }

        public static bool GetSystemAutoTimezoneFlag()
        {
            try
            {
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey key = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\tzautoupdate");
                if (key != null)
                {
                    int value = (int)key.GetValue("Start"); // Auto timezone key
                    if (key != null && value == 3)
                    {
                        return true;
                    }
                }
            }
            catch (Exception) { }

            return false;
        }

        public static string GetSystemRegion()
        {
            var ret = string.Empty;
            try
            {
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                RegistryKey key = localMachine.OpenSubKey(@"Control Panel\International\Geo");
                if (key != null)
                {
                    ret = key.GetValue("Name").ToString();
                }
            }
            catch (Exception) { }

            return ret;
        }

        public static bool TrySendWWSite(string dbiURL)
        {
            try
            {
                // Check Status =TooManyRequests => Server do not upload
                using (var httpClient = new HttpClient())
                using (HttpResponseMessage resp = httpClient.GetAsync(dbiURL).Result)
                {
                    if (resp.IsSuccessStatusCode || resp.StatusCode == (System.Net.HttpStatusCode)429)
                    {
                        return true;
                    }
                }
            }
            catch (Exception) { }

            return false;
        }

        public static bool TrySendMSSiteWithCNResp()
        {
            try
            {
                // Due to connect to any Microsoft page
                var httpClient = new HttpClient();
                HttpResponseMessage resp = httpClient.GetAsync(@"https://www.microsoft.com").Result;
                if (resp.IsSuccessStatusCode)
                {
                    if (resp.RequestMessage.RequestUri.AbsolutePath.ToLower() == "/zh-cn/")
                    {
                        return true;
                    }
                }
            }
            catch (Exception) { }

            return false;
        }

        public static string GetSystemLanguage()
        {
            var ret = string.Empty;
            try
            {
                ret = CultureInfo.CurrentCulture.Name;
                return ret;
            }
            catch (Exception) { }

            try
            {
                ret = CultureInfo.CurrentUICulture.Name;
                return ret;
            }
            catch (Exception) { }

            return ret;
        }

        public static string GetManufacturerName()
        {
            try
            {
                ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc = mc.GetInstances();
                if (moc.Count != 0)
                {
                    foreach (ManagementObject mo in moc)
                    {
                        return mo["Manufacturer"].ToString();
                    }
                }
            }
            catch (Exception) { }

            return string.Empty;
        }

        // Check whether the manufacturer is BRIVERIA.
        public static bool CheckManufacturerName()
        {
            var manufacturer = GetManufacturerName();
            if (!string.IsNullOrWhiteSpace(manufacturer))
            {
                if (!manufacturer.ToLower().Contains(MANUFACTURER_TAG))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        public static bool CheckDeviceUUID(string deviceUUID)
        {
            var uuid = GetTypeOneUUID();
            if (!string.IsNullOrWhiteSpace(uuid)) // x64
            {
                if (deviceUUID != uuid)
                {
                    return false;
                }
            }
            else // x32
            {
                uuid = GetTypeTwoUUID();
                if (!string.IsNullOrWhiteSpace(uuid))
                {
                    if (deviceUUID != uuid)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        private static string GetTypeOneUUID()
        {
            var uuid = string.Empty;
            try
            {
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                if (localMachine != null)
                {
                    RegistryKey keyRegistry = localMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\Config", false);
                    if (keyRegistry != null)
                    {
                        uuid = (string)keyRegistry.GetValue("RandomUUID");
                    }
                }
            }
            catch (Exception) { }

            return uuid;
        }

        private static string GetTypeTwoUUID()
        {
            var uuid = string.Empty;
            try
            {
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                if (localMachine != null)
                {
                    RegistryKey keyRegistry = localMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\BRIVERIA\Config", false);
                    if (keyRegistry != null)
                    {
                        uuid = (string)keyRegistry.GetValue("RandomUUID");
                    }
                }
            }
            catch (Exception) { }

            return uuid;
        }


        public static string BuildCheckCode(string sn, string deviceUUID)
        {
            try
            {
                StringBuilder strCheck = new StringBuilder();
                if (CheckManufacturerName())
                {
                    strCheck.Append("1");
                }
                else
                {
                    strCheck.Append("0");
                }
                strCheck.Append(";");

                if (CheckDeviceUUID(deviceUUID))
                {
                    strCheck.Append("1");
                }
                else
                {
                    strCheck.Append("0");
                }
                strCheck.Append(";");

                strCheck.Append(sn.Substring(0, 4));
                return strCheck.ToString();
            }
            catch (Exception)
            {
            }

            return String.Empty;
        }
        #region Write & Read latest BI server
        // Record latest server to registry
        public static void RecordLastBIServer(int biServerType)
        {
            // Only WW and CN server 1/0
            if ((int)BIServerType.WW != biServerType && (int)BIServerType.China != biServerType)
            {
                return;
            }

            try
            {
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey key = localMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\BIConfig", true);
                if (key != null)
                {
                    key.SetValue("biregionrecord", _serverRegMap[biServerType]);
                }
            }
            catch (Exception) { }
        }

        // Read latest which bi server
        public static int GetLastBIServer()
        {
            var ret = (int)BIServerType.WW; //Default WW server

            try
            {
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey keyRegistry = localMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\BIConfig");
                if (keyRegistry != null)
                {
                    var lastReg = keyRegistry.GetValue("biregionrecord").ToString();
                    if (!string.IsNullOrWhiteSpace(lastReg) && "CN" == lastReg)
                    {
                        ret = (int)BIServerType.China; // CN server
                    }
                }
            }
            catch (Exception) { }
            return ret;
        }

        // Read a setting kept beside the BI folders, else the built-in one
        public static string GetBIConfigValue(string name, string defaultValue)
        {
            try
            {
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey keyRegistry = localMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\BIConfig");
                if (keyRegistry != null)
                {
                    return keyRegistry.GetValue(name, defaultValue).ToString();
                }
            }
            catch (Exception) { }
            return defaultValue;
        }
        #endregion
        #region SymbolicLink parser
        public static bool IsSymbolic(string fn)
        {
            var pathInfo = new FileInfo(fn);
            return pathInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }

        public static bool IsSymbolicDir(this string fn)
        {
            var directoryInfo = new DirectoryInfo(fn);
            return directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        #endregion
    }

    public static class JsonSerializer
    {
        public static string ToJSON<T>(T obj)
        {
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, obj);
                    return Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
                }
            }
            catch (Exception) { }
            return string.Empty;
        }

        // 反序列化成指定类型的对象(类名称写在<>内)
        public static T DeserializeJSon<T>(string jsonString)
        {
            T obj = default(T);
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
                return (T)serializer.ReadObject(ms);  //反序列化ReadObject
            }
            catch (Exception) { }
            return obj;
        }
    }
}
