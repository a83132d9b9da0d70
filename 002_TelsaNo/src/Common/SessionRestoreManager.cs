using BRIVERIA.Galteno.NativeApi;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
namespace BRIVERIA.Galteno.Common
{
    public class SessionRestoreManager : GaltenoLog
    {
        private static Lazy<SessionRestoreManager> _lazyInst = new Lazy<SessionRestoreManager>(() => {
            return new SessionRestoreManager();
        });

        private readonly object _restoreLock = new object();

        private bool _restoreRequired = false;

        private int _recordTimes = 0;

        private int _procSessionId = -1;

        public static SessionRestoreManager Instance
        {
            get
            {
                return _lazyInst.Value;
            }
        }

        public void RecordCurrentSessionState()
        {
            lock (_restoreLock)
            {
                if (_recordTimes++ > 0)
                {
                    return;
                }

                try
                {
                    _procSessionId = Process.GetCurrentProcess().SessionId;
                    if (_procSessionId == -1)
                    {
                        LogError("RecordCurrentSessionState() -> Failed to get session id of current process.", null, false, 49);
                        return;
                    }

                    WTS_CONNECTSTATE_CLASS state;
                    bool ret = GetSessionState(_procSessionId, out state);
                    if (!ret)
                    {
                        LogError("RecordCurrentSessionState() -> Failed to get state of current session.", null, false, 57);
                        return;
                    }

                    if (state == WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        LogInfo("RecordCurrentSessionState() -> Current session requires restoring.", null, false, 63);
                        _restoreRequired = true;
                        return;
                    }

                    LogInfo("RecordCurrentSessionState() -> Current session does not require restoring.", null, false, 68);
                }
                catch (Exception ex)
                {
                    LogError(string.Format("RecordCurrentSessionState() -> Error occurs. {0}", ex), null, false, 72);
                }
            }

            _restoreRequired = false;
        }

        public bool ReactiveCurrentSessionIfRequired()
        {
            bool result = false;
            lock (_restoreLock)
            {
                if (--_recordTimes < 0)
                {
                    LogWarning("ReactiveCurrentSessionIfRequired() -> Protect recording times less than zero. SOMETHING WRONG.", null, false, 88);
                    _recordTimes = 0;
                }

                if (!_restoreRequired)
                {
                    LogInfo("ReactiveCurrentSessionIfRequired() -> Not required.", null, false, 94);
                    result = true;
                }
                else
                {
                    try
                    {
                        result = ReactiveCurrentSession();
                    }
                    catch (Exception ex)
                    {
                        LogError(string.Format("ReactiveCurrentSessionIfRequired() -> Error occurs. {0}", ex), null, false, 201);
                    }
                }
            }

            if (_recordTimes == 0)
            {
                _restoreRequired = false;
            }
            return result;
        }

        private bool ReactiveCurrentSession()
        {
            if (IsLockWorkstationDisabled())
            {
                LogInfo("ReactiveCurrentSessionIfRequired() -> Lock workstation has been disabled.", null, false, 104);
                return false;
            }

            Thread.Sleep(2000);

            WTS_CONNECTSTATE_CLASS state;
            if(!GetSessionState(_procSessionId, out state))
            {
                LogInfo("ReactiveCurrentSessionIfRequired() -> Failed to query process's session state." + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"), null, false, 115);
                return false;
            }

            if (state == WTS_CONNECTSTATE_CLASS.WTSActive)
            {
                LogInfo("ReactiveCurrentSessionIfRequired() -> Session is already active.", null, false, 122);
                return true;
            }

            int activeSession = WtsApiHelper.WTSGetActiveConsoleSessionId();
            if (activeSession == -1)
            {
                LogInfo("ReactiveCurrentSessionIfRequired() -> No session attached to the physical console.", null, false, 131);
                return false;
            }

            WTS_CONNECTSTATE_CLASS consoleState;
            if(!GetSessionState(activeSession, out consoleState))
            {
                LogInfo("ReactiveCurrentSessionIfRequired() -> Failed to query current console session state." + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"), null, false, 138);
                return false;
            }

            if (state == WTS_CONNECTSTATE_CLASS.WTSDisconnected && consoleState == WTS_CONNECTSTATE_CLASS.WTSConnected)
            {
                if(!WtsApiHelper.LockWorkStation())
                {
                    LogError("ReactiveCurrentSessionIfRequired() -> Failed to lock work station. " + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"), null, false, 151);
                    return false;
                }

                if (!WtsApiHelper.WTSConnectSessionW(_procSessionId, activeSession, "", true))
                {
                    LogError("ReactiveCurrentSessionIfRequired() -> " + string.Format("Failed to attach console [{0}] to current user session [{1}]. ", activeSession, _procSessionId) + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"), null, false, 161);
                    return false;
                }

                int retry = 3;
                while (retry-- > 0)
                {
                    if (GetSessionState(_procSessionId, out state))
                    {
                        if (state == WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            if (WtsApiHelper.LockWorkStation())
                            {
                                LogInfo("ReactiveCurrentSessionIfRequired() -> Console has been reattach to current session.", null, false, 178);
                                return true;
                            }
                            else
                            {
                                LogError("ReactiveCurrentSessionIfRequired() -> Failed to lock work station. " + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"), null, false, 183);
                            }
                        }
                    }
                    else
                    {
                        LogError("ReactiveCurrentSessionIfRequired() -> Failed to query process's session state after attempt to reactive." + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"), null, false, 187);
                    }

                    Thread.Sleep(2000);
                }

                LogError("ReactiveCurrentSessionIfRequired() -> Max retry has been reached.", null, false, 193);
                WtsApiHelper.LockWorkStation();
            }

            return false;
        }

        private bool GetSessionState(int sessionId, out WTS_CONNECTSTATE_CLASS state)
        {
            state = WTS_CONNECTSTATE_CLASS.WTSDisconnected;
            IntPtr temp = IntPtr.Zero;
            uint len;
            if (!WtsApiHelper.WTSQuerySessionInformation(WtsApiHelper.WTS_CURRENT_SERVER_HANDLE, sessionId, WTS_INFO_CLASS.WTSConnectState, out temp, out len))
            {
                LogError("GetSessionState() -> Failed to query information of console session. " + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"), null, false, 224);
                return false;
            }

            state = (WTS_CONNECTSTATE_CLASS)(Enum.ToObject(typeof(WTS_CONNECTSTATE_CLASS), Marshal.ReadInt32(temp)));
            WtsApiHelper.WTSFreeMemory(temp);
            temp = IntPtr.Zero;

            return true;
        }

        private bool IsLockWorkstationDisabled()
        {
            try
            {
                // First check HKCU group policy in registry.
                using (RegistryKey currentUserKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).
                    OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", true))
                {
                    if (currentUserKey != null)
                    {
                        Object currentUserObj = currentUserKey.GetValue("DisableLockWorkstation");
                        if (currentUserObj != null && ((int)currentUserObj) == 1)
                        {
                            LogDebug("IsLockWorkstationDisabled() -> Key [" + currentUserKey.Name + "\\DisableLockWorkstation] is set.", null, false, 254);
                            return true;
                        }

                        currentUserKey.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarning(string.Format("Error occurs. {0}", ex), null, false, 265);
            }

            try
            {
                // If no entry found in HKCU group policy , check it in HKLM group policy again.
                using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).
                    OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", true))
                {
                    if (localMachineKey != null)
                    {
                        Object localMachineObj = localMachineKey.GetValue("DisableLockWorkstation");
                        if (localMachineObj != null && ((int)localMachineObj) == 1)
                        {
                            LogDebug("IsLockWorkstationDisabled() -> Key [" + localMachineKey.Name + "\\DisableLockWorkstation] is set.", null, false, 282);
                            return true;
                        }

                        localMachineKey.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarning(string.Format("Error occurs. {0}", ex), null, false, 293);
            }

            return false;
        }
    }
}
