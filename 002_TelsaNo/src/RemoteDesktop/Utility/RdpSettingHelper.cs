using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    public enum RdpSettingState
    {
        Ready = 0,
        NotAllowed,
        ChannelFailed
    }

    static class RdpSettingHelper
    {
        const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        const string LsaKey = @"SYSTEM\CurrentControlSet\Control\Lsa";
        const int ERROR_ACCOUNT_RESTRICTION = 1327;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        public static bool IsSupported()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TerminalServerKey))
            {
                return key?.GetValue("fDenyTSConnections") != null;
            }
        }

        public static bool QueryRdpSetting()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TerminalServerKey))
            {
                return key != null && Convert.ToInt32(key.GetValue("fDenyTSConnections", 1)) == 0;
            }
        }

        public static Task<bool> EnableRdpConnection(bool enable)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TerminalServerKey))
                    {
                        key.SetValue("fDenyTSConnections", enable ? 0 : 1, RegistryValueKind.DWord);
                    }
                    return QueryRdpSetting() == enable;
                }
                catch (Exception ex)
                {
                    GaltenoLog.LogCriticalStatic(ex, nameof(RdpSettingHelper), "EnableRdpConnection() -> Error occurs.");
                    return false;
                }
            });
        }

        public static bool AllowNoPasswordRDP()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LsaKey))
            {
                return key != null && Convert.ToInt32(key.GetValue("LimitBlankPasswordUse", 1)) == 0;
            }
        }

        public static bool UserHasPassword()
        {
            try
            {
                string[] account = WindowsIdentity.GetCurrent().Name.Split('\\');
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    return File.ReadLines("/etc/shadow").Select(l => l.Split(':')).First(f => f[0] == account[account.Length - 1])[1].Length > 0;
                }
                IntPtr token;
                if (LogonUser(account[account.Length - 1], account.Length > 1 ? account[0] : ".", string.Empty, 2, 0, out token))
                {
                    CloseHandle(token);
                    return false;
                }
                return Marshal.GetLastWin32Error() != ERROR_ACCOUNT_RESTRICTION;
            }
            catch (Exception ex)
            {
                GaltenoLog.LogCriticalStatic(ex, nameof(RdpSettingHelper), "UserHasPassword() -> Error occurs.");
                return false;
            }
        }
    }
}
