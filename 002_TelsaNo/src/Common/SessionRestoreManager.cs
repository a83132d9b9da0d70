/*
 * Records whether the process's Windows session was active and later tries to make that session
 * active on the physical console again if it has dropped to disconnected.
 * RecordCurrentSessionState and ReactivateCurrentSessionIfRequired are meant to be called in
 * pairs; a counter under _restoreLock lets calls nest, with only the outermost record taking a
 * snapshot and the flag cleared when the count returns to zero. Reactivation locks the
 * workstation, connects the process's session to the console session through WTS calls, polls
 * until it reports active and locks again. A DisableLockWorkstation value of 1 in either policy
 * key stops the attempt.
 */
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
        /// <summary>
        /// Single shared instance, built on first use of Instance.
        /// </summary>
        private static Lazy<SessionRestoreManager> _lazyInst = new Lazy<SessionRestoreManager>(() => {
            return new SessionRestoreManager();
        });

        private readonly object _restoreLock = new object();

        /// <summary>
        /// Set only by the outermost RecordCurrentSessionState when the session was WTSActive at
        /// that moment.
        /// </summary>
        private bool _restoreRequired = false;

        /// <summary>
        /// Count of record calls not yet matched by a reactivate call.
        /// </summary>
        private int _recordTimes = 0;

        /// <summary>
        /// Session id captured by the outermost record and reused by every reactivation step.
        /// </summary>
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
                // Post-increment: the first call sees 0, raises the count to 1 and takes the
                // snapshot; a second call sees 1, raises it to 2 and returns, keeping the earlier
                // snapshot.
                if (_recordTimes++ > 0)
                {
                    return;
                }

                try
                {
                    _procSessionId = Process.GetCurrentProcess().SessionId;
                    if (_procSessionId == -1)
                    {
                        LogError("RecordCurrentSessionState() -> Failed to get session id of current process.");
                        return;
                    }

                    WTS_CONNECTSTATE_CLASS state;
                    bool ret = GetSessionState(_procSessionId, out state);
                    if (!ret)
                    {
                        LogError("RecordCurrentSessionState() -> Failed to get state of current session.");
                        return;
                    }

                    if (state == WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        LogInfo("RecordCurrentSessionState() -> Current session requires restoring.");
                        _restoreRequired = true;
                        return;
                    }

                    LogInfo("RecordCurrentSessionState() -> Current session does not require restoring.");
                }
                catch (Exception ex)
                {
                    LogError(string.Format("RecordCurrentSessionState() -> Error occurs. {0}", ex));
                }
            }

            // Reached when the state was read but not active, or an exception was caught; the
            // returns inside the lock skip this line.
            _restoreRequired = false;
        }

        public bool ReactivateCurrentSessionIfRequired()
        {
            bool result = false;
            lock (_restoreLock)
            {
                // Example: two nested records leave the count at 2; the first reactivate brings it
                // to 1, the second to 0, which clears the flag below. An unmatched call would
                // reach -1 and is pulled back to 0.
                if (--_recordTimes < 0)
                {
                    LogWarning("ReactivateCurrentSessionIfRequired() -> Protect recording times less than zero. SOMETHING WRONG.");
                    _recordTimes = 0;
                }

                // Nothing to restore counts as success; when a restore is required, every call,
                // nested or not, attempts it.
                if (!_restoreRequired)
                {
                    LogInfo("ReactivateCurrentSessionIfRequired() -> Not required.");
                    result = true;
                }
                else
                {
                    try
                    {
                        result = ReactivateCurrentSession();
                    }
                    catch (Exception ex)
                    {
                        LogError(string.Format("ReactivateCurrentSessionIfRequired() -> Error occurs. {0}", ex));
                    }
                }
            }

            // Once all records are matched the flag is cleared so the next outermost record starts
            // fresh.
            if (_recordTimes == 0)
            {
                _restoreRequired = false;
            }
            return result;
        }

        private bool ReactivateCurrentSession()
        {
            // The steps below lock the workstation before and after switching sessions, so nothing
            // is tried when that policy forbids locking.
            if (IsLockWorkstationDisabled())
            {
                LogInfo("ReactivateCurrentSessionIfRequired() -> Lock workstation has been disabled.");
                return false;
            }

            // Gives the session time to settle before its state is read.
            Thread.Sleep(2000);

            WTS_CONNECTSTATE_CLASS state;
            if(!GetSessionState(_procSessionId, out state))
            {
                LogInfo("ReactivateCurrentSessionIfRequired() -> Failed to query process's session state." + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"));
                return false;
            }

            if (state == WTS_CONNECTSTATE_CLASS.WTSActive)
            {
                LogInfo("ReactivateCurrentSessionIfRequired() -> Session is already active.");
                return true;
            }

            int activeSession = WtsApiHelper.WTSGetActiveConsoleSessionId();
            if (activeSession == -1)
            {
                LogInfo("ReactivateCurrentSessionIfRequired() -> No session attached to the physical console.");
                return false;
            }

            WTS_CONNECTSTATE_CLASS consoleState;
            if(!GetSessionState(activeSession, out consoleState))
            {
                LogInfo("ReactivateCurrentSessionIfRequired() -> Failed to query current console session state." + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"));
                return false;
            }

            // Only a disconnected process session together with a connected console session is
            // handled; any other pair falls through to false.
            if (state == WTS_CONNECTSTATE_CLASS.WTSDisconnected && consoleState == WTS_CONNECTSTATE_CLASS.WTSConnected)
            {
                if(!WtsApiHelper.LockWorkStation())
                {
                    LogError("ReactivateCurrentSessionIfRequired() -> Failed to lock work station. " + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"));
                    return false;
                }

                // Connects session _procSessionId to the console session activeSession with an
                // empty password and the wait flag set.
                if (!WtsApiHelper.WTSConnectSessionW(_procSessionId, activeSession, "", true))
                {
                    LogError("ReactivateCurrentSessionIfRequired() -> " + string.Format("Failed to attach console [{0}] to current user session [{1}]. ", activeSession, _procSessionId) + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"));
                    return false;
                }

                // Up to three polls two seconds apart; success needs the session to report
                // WTSActive and a second LockWorkStation to succeed.
                int retry = 3;
                while (retry-- > 0)
                {
                    if (GetSessionState(_procSessionId, out state))
                    {
                        if (state == WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            if (WtsApiHelper.LockWorkStation())
                            {
                                LogInfo("ReactivateCurrentSessionIfRequired() -> Console has been reattach to current session.");
                                return true;
                            }
                            else
                            {
                                LogError("ReactivateCurrentSessionIfRequired() -> Failed to lock work station. " + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"));
                            }
                        }
                    }
                    else
                    {
                        LogError("ReactivateCurrentSessionIfRequired() -> Failed to query process's session state after attempt to reactive." + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"));
                    }

                    Thread.Sleep(2000);
                }

                LogError("ReactivateCurrentSessionIfRequired() -> Max retry has been reached.");
                // After the retries run out the workstation is locked once more, ignoring the
                // result, and false is returned.
                WtsApiHelper.LockWorkStation();
            }

            return false;
        }

        private bool GetSessionState(int sessionId, out WTS_CONNECTSTATE_CLASS state)
        {
            // Gives callers a defined value even when the query fails and false is returned.
            state = WTS_CONNECTSTATE_CLASS.WTSDisconnected;
            IntPtr temp = IntPtr.Zero;
            uint len;
            if (!WtsApiHelper.WTSQuerySessionInformation(WtsApiHelper.WTS_CURRENT_SERVER_HANDLE, sessionId, WTS_INFO_CLASS.WTSConnectState, out temp, out len))
            {
                LogError("GetSessionState() -> Failed to query information of console session. " + "Error code=0x" + WtsApiHelper.GetLastError().ToString("X8"));
                return false;
            }

            // The WTSConnectState buffer holds one 32-bit enum value, copied out before
            // WTSFreeMemory releases the buffer.
            state = (WTS_CONNECTSTATE_CLASS)Marshal.ReadInt32(temp);
            WtsApiHelper.WTSFreeMemory(temp);
            temp = IntPtr.Zero;

            return true;
        }

        private bool IsLockWorkstationDisabled()
        {
            // The user policy is checked first; any error reading it, including a value that is
            // not an int, is logged and the machine key is checked next.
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
                            LogDebug("IsLockWorkstationDisabled() -> Key [" + currentUserKey.Name + "\\DisableLockWorkstation] is set.");
                            return true;
                        }

                        currentUserKey.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarning(string.Format("Error occurs. {0}", ex));
            }

            // Reached when the user key is absent, its value is not 1, or reading it failed.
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
                            LogDebug("IsLockWorkstationDisabled() -> Key [" + localMachineKey.Name + "\\DisableLockWorkstation] is set.");
                            return true;
                        }

                        localMachineKey.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarning(string.Format("Error occurs. {0}", ex));
            }

            // Neither key holds 1, or both reads failed, so locking is treated as allowed.
            return false;
        }
    }
}
