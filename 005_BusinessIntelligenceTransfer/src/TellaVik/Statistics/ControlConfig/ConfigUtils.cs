/*
 * Keeps one static control configuration that decides whether BI data may be collected and
 * uploaded, and persists it encrypted in a BI directory. UpdateConfig merges a server-sent
 * ControlCodeDto into it, and SaveConfig and LoadConfig write and read it as encrypted JSON keyed
 * by a serial number. CheckUploadPeriod, ValidateBIByConfig and FilterBlacklist read it to gate
 * uploads and drop blacklisted events. A null config or a ConfigVersion of 0 means there is no
 * config, and the two gates treat that as allow. ConfigTime holds the last refresh in UTC and
 * drives both the upload period and the expiry of the whole config.
 */
using BusinessIntelligenceTransfer;
using BusinessIntelligenceTransfer.Statistics;
using BusinessIntelligenceTransfer.Uploader;
using System;
using System.Collections.Generic;
using System.IO;


namespace TellaVik.Statistics.ControlConfig
{
    public class ConfigUtils
    {
        static string _className = "ConfigUtils";

        /// <summary>
        /// Age in hours (one week) after which a config stops blocking anything in
        /// ValidateBIByConfig.
        /// </summary>
        private const int _maxHours = 168;

        /// <summary>
        /// Shared by all static methods without a lock. It stays null until ResetConfig,
        /// UpdateConfig or LoadConfig sets it.
        /// </summary>
        private static ControlConfigField _controlConfig;

        public const string CONFIG_FILE_EXTENSION = ".config";

        public const string CONFIG_FILE_NAME = "bi" + CONFIG_FILE_EXTENSION;

        public static ControlConfigField ControlConfig
        {
            get
            {
                return _controlConfig;
            }
        }

        public static void ResetConfig()
        {
            _controlConfig = new ControlConfigField();
        }

        public static void UpdateConfig(ControlCodeDto dto)
        {
            try
            {
                // A null dto, or one with version 0, never replaces the config; it only refreshes
                // ConfigTime on an existing one.
                if (dto != null && dto.ConfigVersion != 0)
                {
                    if (_controlConfig == null || _controlConfig.ConfigVersion == 0)
                    {
                        _controlConfig = new ControlConfigField
                        {
                            ConfigVersion = dto.ConfigVersion,
                            Blacklisted = dto.Blacklisted,
                            UploadPeriod = dto.UploadPeriod,
                            //refresh config time
                            ConfigTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                            IsBlockedUUID = dto.IsBlockedUUID
                        };
                    }
                    else
                    {
                        // Any different version, higher or lower, replaces the whole config. The
                        // same version keeps its values and only restarts the clock, so ConfigTime
                        // marks the last server contact, not the last change.
                        if (_controlConfig.ConfigVersion != dto.ConfigVersion)
                        {
                            _controlConfig = new ControlConfigField
                            {
                                ConfigVersion = dto.ConfigVersion,
                                Blacklisted = dto.Blacklisted,
                                UploadPeriod = dto.UploadPeriod,
                                //refresh config time
                                ConfigTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                                IsBlockedUUID = dto.IsBlockedUUID
                            };
                        }
                        else
                        {
                            //refresh config time
                            _controlConfig.ConfigTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                    }
                }
                else
                {
                    //refresh config time
                    if (_controlConfig != null)
                        _controlConfig.ConfigTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
            catch (Exception ex)
            {
                BILog.Log(_className, "[UpdateConfig] Exception: " + ex.ToString());
            }

        }

        public static void SaveConfig(string biDir, string sn)
        {
            try
            {
                string path = string.Empty;

                if (Directory.Exists(biDir))
                {
                    // A directory reported as symbolic is refused, and nothing is written.
                    if (biDir.IsSymbolicDir())
                    {
                        BILog.Log(_className, "[SaveConfig] Detect Symbolic directory. Do nothing.");
                        return;
                    }
                    path = Path.Combine(biDir, CONFIG_FILE_NAME);

                    if (_controlConfig != null)
                    {
                        // The JSON is encrypted by an object built from sn, so LoadConfig needs
                        // the same sn to read it back.
                        string json = JsonSerializer.ToJSON(_controlConfig);
                        var aes = new AesDesktopEncryptDecrypt(sn);
                        string encryptJson = aes.Encrypt(json);

                        File.WriteAllText(path, encryptJson);
                    }
                }
            }
            catch (Exception ex)
            {
                BILog.Log(_className, "[SaveConfig] Exception: " + ex.ToString());
            }
        }

        public static bool LoadConfig(string biDir, string sn)
        {
            try
            {
                string path = string.Empty;

                if (Directory.Exists(biDir))
                {
                    if (biDir.IsSymbolicDir())
                    {
                        BILog.Log(_className, "[LoadConfig] Detect Symbolic directory. Do nothing.");
                        return false;
                    }
                    path = Path.Combine(biDir, CONFIG_FILE_NAME);
                    if (!File.Exists(path))
                        return false;
                }

                string content = string.Empty;
                using (StreamReader sr = new StreamReader(path))
                {
                    var aes = new AesDesktopEncryptDecrypt(sn);
                    if ((content = sr?.ReadToEnd()) != null)
                    {
                        _controlConfig = JsonSerializer.DeserializeJSon<ControlConfigField>(aes.Decrypt(content));
                        // The decrypted config is already stored in _controlConfig even when its
                        // version is 0. In that case the method returns false, and the gates then
                        // treat it as no config.
                        if (_controlConfig != null && _controlConfig.ConfigVersion != 0)
                        {
                            sr?.Close();
                            return true;
                        }
                    }
                    sr?.Close();
                }
            }
            catch (Exception ex)
            {
                BILog.Log(_className, "[LoadConfig] Exception: " + ex.ToString());
            }
            return false;
        }

        public static bool CheckUploadPeriod()
        {
            if (_controlConfig == null || _controlConfig.ConfigVersion == 0)
                return true;
            else
            {
                // An UploadPeriod of 1 means upload every time, with no time check.
                if (_controlConfig.UploadPeriod == 1)
                    return true;

                DateTime configTime = DateTime.Parse(_controlConfig.ConfigTime);
                // Example: with UploadPeriod 24, a ConfigTime 25 hours ago allows upload and one
                // 10 hours ago returns false. ConfigTime is written as UTC text and compared with
                // UtcNow.
                if (DateTime.UtcNow > configTime + TimeSpan.FromHours(_controlConfig.UploadPeriod))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// From each value's Client_Events, removes every event whose EventSubject is in the
        /// blacklisted subjects. Sets left with no events are collected and removed after the loop,
        /// because removing during enumeration would throw.
        /// </summary>
        public static void FilterBlacklist(Dictionary<BusinessIntelligence.ProtoBuf.BITrackingEventConfigSet, BusinessIntelligence.ProtoBuf.BITrackingEventConfigSet> payload)
        {
            List<BusinessIntelligence.ProtoBuf.BITrackingEventConfigSet> removelist = new List<BusinessIntelligence.ProtoBuf.BITrackingEventConfigSet>();
            foreach (BusinessIntelligence.ProtoBuf.BITrackingEventConfigSet configSet in payload.Values)
            {
                List<BusinessIntelligence.ProtoBuf.BITrackingEventDataSet> needRemoveData = new List<BusinessIntelligence.ProtoBuf.BITrackingEventDataSet>();
                foreach (BusinessIntelligence.ProtoBuf.BITrackingEventDataSet dataSet in configSet.Client_Events)
                {
                    foreach (int subject in _controlConfig.Blacklisted.Subjects)
                    {
                        if (dataSet.EventSubject == subject)
                        {
                            needRemoveData.Add(dataSet);
                        }
                    }
                }
                // RemoveAll matches by BITrackingEventDataSet equality, which compares six fields,
                // not references. Any event equal to a collected one is removed too, and such an
                // event shares its subject anyway.
                configSet.Client_Events.RemoveAll(e => needRemoveData.Contains(e));

                if (configSet.Client_Events.Count == 0)
                    removelist.Add(configSet);
            }

            foreach (BusinessIntelligence.ProtoBuf.BITrackingEventConfigSet configSet in removelist)
            {
                // The emptied set is used as the key, so this relies on the dictionary's key
                // comparison finding the matching entry.
                payload.Remove(configSet);
            }
        }

        /// <summary>
        /// Returns false to block collection. Checks run in order: no config allows, and a config
        /// older than _maxHours or with an unparseable ConfigTime allows. A blocked UUID blocks,
        /// and then trackID and model are matched against the blacklists. An exception in one list
        /// check is logged and the next check still runs; if nothing matches, the result is true.
        /// </summary>
        public static bool ValidateBIByConfig(string trackID, string model)
        {
            try
            {
                if (_controlConfig == null || _controlConfig.ConfigVersion == 0)
                    return true;

                //Check whether the update time has been reached.
                if (DateTime.TryParse(_controlConfig.ConfigTime, out DateTime configTime))
                {
                    // Example: a ConfigTime refreshed 170 hours ago is past 168, so the stale
                    // config no longer blocks, even if it blacklists this device.
                    if (DateTime.UtcNow > configTime + TimeSpan.FromHours(_maxHours))
                    {
                        BILog.Log(_className, "[ValidateBIByConfig] Pass by reaching the update time");
                        return true;
                    }
                }
                else
                {
                    BILog.Log(_className, "[ValidateBIByConfig] Cannot parse configTime:" + _controlConfig.ConfigTime);
                    return true;
                }


                //Check whether the operation should be blocked.
                if (_controlConfig.IsBlockedUUID)
                {
                    BILog.Log(_className, "[ValidateBIByConfig] Blocked RandomUUID");
                    return false;
                }

                // Kept in its own try so that a failure here, such as a null TrackIds list, does
                // not skip the model check.
                try
                {
                    //Check whether the data collection are included in the listed objects.
                    foreach (string id in _controlConfig.Blacklisted.TrackIds)
                    {
                        if (trackID == id)
                        {
                            BILog.Log(_className, "[ValidateBIByConfig] Blacklisted trackID");
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    BILog.Log(_className, "[ValidateBIByConfig] Exception1:" + ex.ToString());
                }

                try
                {
                    //Check whether the operation should be blocked.
                    foreach (string m in _controlConfig.Blacklisted.Models)
                    {
                        if (model == m)
                        {
                            BILog.Log(_className, "[ValidateBIByConfig] invalid model:" + m);
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    BILog.Log(_className, "[ValidateBIByConfig] Exception2:" + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                BILog.Log(_className, "[ValidateBIByConfig] Exception:" + ex.ToString());
            }
            return true;
        }
    }

    public class ControlCodeDto
    {
        public int ConfigVersion { get; set; }
        public int UploadPeriod { get; set; }
        public BlacklistField Blacklisted { get; set; }
        public bool IsBlockedUUID { get; set; }

        /// <summary>
        /// Same defaults as ControlConfigField: version 0 means no config, and UploadPeriod 1 means
        /// upload every time.
        /// </summary>
        public ControlCodeDto()
        {
            ConfigVersion = 0;
            UploadPeriod = 1;
            Blacklisted = new BlacklistField();
            IsBlockedUUID = false;
        }
    }

    public class ControlConfigField
    {
        public int ConfigVersion { get; set; }
        public int UploadPeriod { get; set; }
        public BlacklistField Blacklisted { get; set; }
        public string ConfigTime { get; set; }
        public bool IsBlockedUUID { get; set; }

        public ControlConfigField()
        {
            ConfigVersion = 0;
            UploadPeriod = 1;
            Blacklisted = new BlacklistField();
            // The default ConfigTime is a fixed past value in the same text format UpdateConfig
            // writes. It only matters once ConfigVersion becomes nonzero.
            ConfigTime = "2000-01-01 00:00:00";
            IsBlockedUUID = false;
        }
    }

    public class BlacklistField
    {
        public List<int> Subjects { get; set; }
        public List<string> TrackIds { get; set; }
        public List<string> Models { get; set; }

        /// <summary>
        /// The lists start empty but non-null, so the loops in FilterBlacklist and
        /// ValidateBIByConfig can run on a default config.
        /// </summary>
        public BlacklistField()
        {
            Subjects = new List<int>();
            TrackIds = new List<string>();
            Models = new List<string>();
        }
    }

}
