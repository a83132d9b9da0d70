/*
 * Reads and writes key values in one INI file through the Windows profile-string functions. The
 * path is fixed at construction, and every read reuses the same 512-character buffer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ObmeRix.Manager
{
    class IniFileManager
    {
        private string filePath;
        private StringBuilder RetVal;
        private int bufferSize;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string Section, string Key, string Default, StringBuilder RetVal, int Size, string FilePath);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string Section, string Key, string Value, string FilePath);

        public IniFileManager(string path)
        {
            filePath = path;
            // A value longer than the buffer comes back cut off, because the Windows call fills at
            // most this many characters, including the terminator.
            bufferSize = 512;
            RetVal = new StringBuilder(bufferSize);
        }

        public string ReadIniFile(string section, string key, string defaultValue = "")
        {
            // Cleared first because the buffer is shared across reads; when the key is missing,
            // defaultValue is what lands in it.
            RetVal.Clear();
            GetPrivateProfileString(section, key, defaultValue, RetVal, bufferSize, filePath);

            return RetVal.ToString();
        }

        public void IniWriteValue(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, filePath);
        }
    }
}
