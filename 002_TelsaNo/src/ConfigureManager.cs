/*
 * Keeps settings for one source in an XML document, stored in a file under the program data
 * folder. The file is encrypted with AES, using a key and IV taken from a SHA-256 hash of the BIOS
 * serial number. Each public get, set and delete first checks its arguments, then calls Reload to
 * read the file again, then works on _configRoot while holding _configureLock. Set and delete
 * calls then write the whole document back through Save. Sections are elements named
 * "<section>.<Source>" that hold children named "Key<key>". Errors are logged and swallowed, so
 * callers get an empty string, an empty dictionary or null instead of an exception.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;

namespace BRIVERIA.Galteno
{
    internal class ConfigureManager : GaltenoLog
    {
        /// <summary>
        /// Readonly and set to true, so Load and Save use the AES paths; the UTF-8 branches run
        /// only if this initializer is changed.
        /// </summary>
        private readonly bool cryptography_enable = true;
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the single instance once, even when several
        /// threads first touch Instance at the same time.
        /// </summary>
        private static readonly Lazy<ConfigureManager> LazyInstance = new Lazy<ConfigureManager>(() => { return new ConfigureManager(); });
        /// <summary>
        /// Guards _xDocConfigure and _configRoot while a reload replaces them and while a caller
        /// reads, edits and saves them.
        /// </summary>
        private object _configureLock;

        private string _configFilePath = string.Empty;
        private string _old_configFilePath = string.Empty;
        private XDocument _xDocConfigure;
        private XElement _configRoot;
        /// <summary>
        /// Serialises the file read in Load and the file write in Save, separately from
        /// _configureLock.
        /// </summary>
        private SemaphoreSlim _file_sem = new SemaphoreSlim(1);

        /// <summary>
        /// Prefix placed before every key in element names: key "DeviceUUID" is stored as element
        /// "KeyDeviceUUID". The section-wide getters strip it off again.
        /// </summary>
        internal const string ConfigKey = "Key";

        public static ConfigureManager Instance
        {
            get
            {
                return LazyInstance.Value;
            }
        }

        /// <summary>
        /// Used as the section suffix, in the root element name and in the file name. Starts as
        /// "Galteno" and changes only when Init gets a non-empty argument.
        /// </summary>
        internal string Source { get; private set; }

        private ConfigureManager()
        {
            Source = "Galteno";
            _configureLock = new object();
        }

        public string GetConfig(string section, string key)
        {
            string value = string.Empty;

            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
            {
                LogDebug("section & key can not be null or empty");
                return value;
            }

            try
            {
                // Reads the file again on every call, so the value reflects the file as it is now.
                // Because the current Source is passed in, Init keeps the same name.
                Reload(Source);

                lock (_configureLock)
                {
                    // With Source "Galteno", section "CommonInformation" and key "DeviceUUID",
                    // this reads element CommonInformation.Galteno/KeyDeviceUUID. A missing
                    // section or key throws a NullReferenceException, which is logged, and the
                    // method returns an empty string.
                    value = _configRoot.Element(section + "." + Source).Element(ConfigKey + key).Value;
                }
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }

            return value;
        }

        public Dictionary<string, string> GetConfig(string section)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(section))
            {
                LogDebug("section can not be null or empty");
                return values;
            }

            try
            {
                Reload(Source);

                lock (_configureLock)
                {
                    // A missing section throws here and leaves the dictionary empty.
                    foreach (var element in _configRoot.Element(section + "." + Source).Elements())
                    {
                        try
                        {
                            // Substring(3) turns "KeyDeviceUUID" back into "DeviceUUID". A name
                            // shorter than the prefix, or a duplicate key, throws and is logged;
                            // only that element is skipped, so for a duplicate the first value is
                            // kept.
                            values.Add(element.Name.LocalName.Substring(ConfigKey.Length), element.Value);
                        }
                        catch (Exception ex
                            )
                        {
                            LogDebug("Exception", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }

            return values;
        }

        public XElement GetConfigXml(string section, string key)
        {
            XElement value = null;

            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
            {
                LogDebug("section & key can not be null or empty");
                return value;
            }

            try
            {
                Reload(Source);

                lock (_configureLock)
                {
                    // Returns the first child element stored under the key, as written by
                    // SetConfigXml. A key that holds only text gives null.
                    value = _configRoot.Element(section + "." + Source).Element(ConfigKey + key).Elements().FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }

            return value;
        }

        public Dictionary<string, XElement> GetConfigXml(string section)
        {
            Dictionary<string, XElement> values = new Dictionary<string, XElement>();

            if (string.IsNullOrEmpty(section))
            {
                LogDebug("section can not be null or empty");
                return values;
            }

            try
            {
                Reload(Source);

                lock (_configureLock)
                {
                    foreach (var element in _configRoot.Element(section + "." + Source).Elements())
                    {
                        try
                        {
                            // Each key maps to its first child element, or to null when the key
                            // holds only text.
                            values.Add(element.Name.LocalName.Substring(ConfigKey.Length), element.Elements().FirstOrDefault());
                        }
                        catch (Exception ex
                            )
                        {
                            LogDebug("Exception", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }

            return values;
        }

        public void SetConfig(string section, string key, string value)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
            {
                LogDebug("section & key can not be null or empty");
                return;
            }

            try
            {
                Reload(Source);

                lock (_configureLock)
                {
                    // Missing section and key elements are created, so the first write to a new
                    // section builds both before setting the text.
                    var section_element = _configRoot.Element(section + "." + Source);
                    if (section_element == null)
                    {
                        section_element = new XElement(section + "." + Source);
                        _configRoot.Add(section_element);
                    }

                    var key_element = section_element.Element(ConfigKey + key);
                    if (key_element == null)
                    {
                        key_element = new XElement(ConfigKey + key);
                        section_element.Add(key_element);
                    }
                    // Setting Value replaces any existing child content of the key with this text.
                    key_element.Value = value;

                    // Save runs while the lock is still held, so no Reload can swap the document
                    // while it is being written.
                    Save();
                }
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }
        }

        public void DeleteConfig(string section, string key)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
            {
                LogDebug("section & key can not be null or empty");
                return;
            }

            try
            {
                Reload(Source);

                lock (_configureLock)
                {
                    // A missing section or key throws here and is logged; Save is then skipped and
                    // the file stays unchanged.
                    _configRoot.Element(section + "." + Source).Element(ConfigKey + key).Remove();

                    Save();
                }
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }
        }

        public void DeleteConfig(string section)
        {
            if (string.IsNullOrEmpty(section))
            {
                LogDebug("section can not be null or empty");
                return;
            }

            try
            {
                Reload(Source);

                lock (_configureLock)
                {
                    // Checked first so that deleting a section that is not there does not rewrite
                    // the file.
                    if (_configRoot.Element(section + "." + Source) != null)
                    {
                        _configRoot.Element(section + "." + Source).Remove();

                        Save();
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }
        }

        public void SetConfigXml(string section, string key, XElement value)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
            {
                LogDebug("section & key can not be null or empty");
                return;
            }

            try
            {
                Reload(Source);

                lock (_configureLock)
                {
                    var section_element = _configRoot.Element(section + "." + Source);
                    if (section_element == null)
                    {
                        section_element = new XElement(section + "." + Source);
                        _configRoot.Add(section_element);
                    }

                    var key_element = section_element.Element(ConfigKey + key);
                    if (key_element == null)
                    {
                        key_element = new XElement(ConfigKey + key);
                        section_element.Add(key_element);
                    }
                    else
                    {
                        // RemoveAll clears the old children and attributes, so the key holds only
                        // the new element and GetConfigXml's FirstOrDefault returns it.
                        key_element.RemoveAll();
                    }

                    //Add XElement into key element.
                    key_element.Add(value);
                    Save();
                }
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }
        }

        /// <summary>
        /// Sets the source, rebuilds both file paths, makes sure the folder exists and loads the
        /// file. It runs on every Reload, not only once.
        /// </summary>
        internal void Init(string source = null)
        {
            if (!string.IsNullOrEmpty(source))
            {
                Source = source;
            }

            // The path ends in "/", so GetDirectoryName returns the LinktoMyBRIVERIA folder
            // itself, and both file names are combined with that folder.
            var myPath = FileManager.Utility.KnownFolders.GetPath(FileManager.Utility.KnownFolder.ProgramData) + Constants.DataPath + "/";
            // With Source "Galteno", the file used is Config.GaltenoLink.dat and the file deleted
            // is Config.Galteno.dat.
            _configFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(myPath), $"Config.{Source}Link.dat");
            _old_configFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(myPath), $"Config.{Source}.dat");
            try
            {
                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(_configFilePath)))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_configFilePath));
                }

                // A file under the name without "Link" is deleted on every Init, and its settings
                // are never read.
                if (System.IO.File.Exists(_old_configFilePath))
                {
                    System.IO.File.Delete(_old_configFilePath);
                }
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }

            // Load runs outside the try, so it still runs when the folder setup has failed.
            Load();
        }

        internal void Reload(string source = null)
        {
            // under the lock of the reads and writes, so that no reload replaces the document while another caller changes or saves it
            lock (_configureLock)
            {
                Init(source);
            }
        }

        private void Load()
        {
            // Blocks any concurrent Save from writing the file while it is being read.
            _file_sem.Wait();
            try
            {
                try
                {
                    if (System.IO.File.Exists(_configFilePath))
                    {
                        var text = string.Empty;

                        var content = System.IO.File.ReadAllBytes(_configFilePath);
                        if (cryptography_enable)
                        {
                            // A failed decryption returns null, and the else branch below then
                            // clears both fields.
                            text = DecryptStringFromBytes_Aes(content);
                        }
                        else
                        {
                            text = System.Text.Encoding.UTF8.GetString(content);
                        }

                        if (text != null)
                        {
                            _xDocConfigure = XDocument.Parse(text);
                            _configRoot = _xDocConfigure.Root;
                        }
                        else
                        {
                            _xDocConfigure = null;
                            _configRoot = null;
                        }
                    }
                    else
                    {
                        var content = System.IO.File.ReadAllBytes(_configFilePath);
                        var text = System.Text.Encoding.UTF8.GetString(content);
                        _xDocConfigure = XDocument.Parse(text);
                        _configRoot = _xDocConfigure.Root;
                    }
                }
                catch (Exception ex)
                {
                    LogDebug("Exception", ex);
                    _xDocConfigure = null;
                    _configRoot = null;
                }

                // A new root "BRIVERIAGalteno.<Source>" is built only when the file is absent. A
                // file that exists but cannot be read leaves _configRoot null, so later calls log
                // a NullReferenceException and return empty results or write nothing.
                if (_configRoot == null && !System.IO.File.Exists(_configFilePath))
                {
                    _xDocConfigure = new XDocument();
                    _configRoot = new XElement("BRIVERIAGalteno." + Source);
                    _xDocConfigure.Add(_configRoot);
                }
            }
            finally
            {
                _file_sem.Release();
            }
        }

        /// <summary>
        /// Serialises the whole document, encrypts it and overwrites the file. The setters and
        /// deleters call it while they hold _configureLock.
        /// </summary>
        private void Save()
        {
            _file_sem.Wait();
            try
            {
                byte[] bytes_save;
                if (cryptography_enable)
                {
                    bytes_save = EncryptStringToBytes_Aes(_xDocConfigure.ToString());
                }
                else
                {
                    bytes_save = System.Text.Encoding.UTF8.GetBytes(_xDocConfigure.ToString());
                }

                if (System.IO.File.Exists(_configFilePath))
                {
                    // Called only when the file already exists, and before it is overwritten.
                    GaltenoAgent.Instance.SetFilePermissionForAgent(_configFilePath);
                }

                System.IO.File.WriteAllBytes(_configFilePath, bytes_save);
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }
            finally
            {
                _file_sem.Release();
            }
        }

        /// <summary>
        /// Queries WMI Win32_BIOS. value keeps the last property read, and the query asks only for
        /// SerialNumber. A failure leaves whatever had been read so far, which may be empty.
        /// </summary>
        internal string GetComputerSerialNumber()
        {
            string value = string.Empty;
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
                foreach (ManagementObject mo in mos.Get())
                {
                    foreach (PropertyData obj in mo.Properties)
                    {
                        value = obj.Value.ToString();
                    }
                }
                mos.Dispose();
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }
            return value;
        }

        private byte[] EncryptStringToBytes_Aes(string plainText)
        {
            // Thrown before the try, so the exception reaches the caller; Save's catch logs it and
            // nothing is written.
            if (plainText == null || plainText.Length <= 0)
            {
                throw new ArgumentNullException("plainText");
            }
            byte[] encrypted = null;

            try
            {
                //AES
                using (Aes aesAlg = Aes.Create())
                {
                    // The key and IV are derived again on every call. SHA-256 gives 32 bytes
                    // h0..h31; the key is those bytes reversed (h31..h0, a 256-bit key) and the IV
                    // is h0..h15. DecryptStringFromBytes_Aes repeats these steps, so the two agree
                    // only while the serial read stays the same.
                    var computer_id = System.Text.Encoding.UTF8.GetBytes(GetComputerSerialNumber());

                    SHA256 crypt = SHA256.Create();
                    byte[] key_hash = crypt.ComputeHash(computer_id);

                    byte[] iv_hash = new byte[16];

                    byte[] key_hash_reversed = key_hash.Reverse().ToArray();

                    Array.Copy(key_hash, iv_hash, 16);

                    aesAlg.IV = iv_hash;
                    aesAlg.Key = key_hash_reversed;

                    crypt.Dispose();

                    ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                    using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            using (System.IO.StreamWriter swEncrypt = new System.IO.StreamWriter(csEncrypt))
                            {
                                swEncrypt.Write(plainText);
                            }
                            // Read only after the StreamWriter is disposed. Disposing it closes
                            // the CryptoStream, which writes the final padded block; reading
                            // earlier would leave that block out.
                            encrypted = msEncrypt.ToArray();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the method returns null.
                LogDebug("Exception", ex);
            }

            return encrypted;
        }

        private string DecryptStringFromBytes_Aes(byte[] cipherText)
        {
            if (cipherText == null || cipherText.Length == 0)
            {
                // Thrown before the try, so Load's catch logs it and clears the document.
                throw new ArgumentNullException("cipherText");
            }

            string decrypted = null;

            try
            {
                using (Aes aesAlg = Aes.Create())
                {
                    var computer_id = System.Text.Encoding.UTF8.GetBytes(GetComputerSerialNumber());

                    SHA256 crypt = SHA256.Create();
                    byte[] key_hash = crypt.ComputeHash(computer_id);
                    byte[] iv_hash = new byte[16];

                    byte[] key_hash_reversed = key_hash.Reverse().ToArray();

                    // Same derivation as in EncryptStringToBytes_Aes: the IV is the first 16 hash
                    // bytes and the key is the full hash reversed.
                    Array.Copy(key_hash, iv_hash, 16);
                    aesAlg.IV = iv_hash;
                    aesAlg.Key = key_hash_reversed;

                    crypt.Dispose();
                    //Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                    //Create the streams used for decryption.
                    using (System.IO.MemoryStream msDecrypt = new System.IO.MemoryStream(cipherText))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (System.IO.StreamReader srDecrypt = new System.IO.StreamReader(csDecrypt))
                            {
                                //Read the decrypted bytes from the decrypting stream and place them in a string.
                                decrypted = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A wrong key or corrupt data usually fails here; it is logged and the method
                // returns null.
                LogDebug("Exception", ex);
            }

            return decrypted;
        }
    }
}
