/*
 * Wraps the Windows SetThreadExecutionState call behind three static methods. Each one builds a
 * flag set, stores it in setting and passes it to the API under one shared lock. PreventSleep asks
 * for the system, and optionally the display, to stay awake until changed. RestoreSleep sends
 * Continuous alone to clear that request, and ResetSleepTimer sends flags without Continuous,
 * which resets the idle timer only once.
 */
using System;
using System.Runtime.InteropServices;

namespace BRIVERIA.Galteno
{
    class SystemSleepManager
    {
        /// <summary>
        /// The values are the Windows execution-state flags accepted by SetThreadExecutionState,
        /// and the Flags attribute allows combining them.
        /// </summary>
        [FlagsAttribute]
        public enum ExecutionFlag : uint
        {
            System = 0x00000001,
            Display = 0x00000002,
            Continuous = 0x80000000
        }
        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(ExecutionFlag flags);

        /// <summary>
        /// Serialises updates so that setting matches the flags passed in the latest call.
        /// </summary>
        private static Object setting_lock = new Object();
        /// <summary>
        /// Starts as Continuous, the same value RestoreSleep sends.
        /// </summary>
        public static ExecutionFlag setting
        {
            get;
            private set;
        } = ExecutionFlag.Continuous;

        /// <summary>
        /// Also sends a one-pixel mouse move through Mouse.Move; a return of 0 is treated as
        /// failure and the last Win32 error is logged. Exceptions are logged and swallowed.
        /// </summary>
        public static void PreventSleep(bool includeDisplay = true)
        {
            GaltenoLog.LogDebugStatic(null, "SystemSleepManager", "PreventSleep: " + includeDisplay.ToString());
            try
            {
                lock (setting_lock)
                {
                    // Trick 1: Simulate mouse cursor move
                    if (Mouse.Move(0, 1) == 0)
                        GaltenoLog.LogDebugStatic(null, "SystemSleepManager", string.Format("Send mouse move event with error: {0}", 
                                    System.Runtime.InteropServices.Marshal.GetLastWin32Error()));

                    // Trick 2: Call Windows API
                    if (includeDisplay)
                        setting = ExecutionFlag.System | ExecutionFlag.Display | ExecutionFlag.Continuous;
                    else
                        setting = ExecutionFlag.System | ExecutionFlag.Continuous;

                    // SetThreadExecutionState returns the previous state, or 0 if the call failed;
                    // it is logged as eight hex digits.
                    uint preState = SetThreadExecutionState(setting);
                    GaltenoLog.LogDebugStatic(null, "SystemSleepManager", "SetThreadExecutionState return: 0x" + preState.ToString("X8"));
                }
            }
            catch (Exception ex)
            {
                GaltenoLog.LogDebugStatic(ex, "SystemSleepManager", "Exception");
            }
        }

        public static void RestoreSleep()
        {
            GaltenoLog.LogDebugStatic(null, "SystemSleepManager", "RestoreSleep");
            try
            {
                lock (setting_lock)
                {             
                    setting = ExecutionFlag.Continuous;

                    uint preState = SetThreadExecutionState(setting);
                    GaltenoLog.LogDebugStatic(null, "SystemSleepManager", "SetThreadExecutionState return: 0x" + preState.ToString("X8"));
                }
            }
            catch (Exception ex)
            {
                GaltenoLog.LogDebugStatic(ex, "SystemSleepManager", "Exception");
            }
        }
        
        /// <summary>
        /// Without Continuous the request does not persist: it resets the system (and display) idle
        /// timer once and leaves any continuous request from PreventSleep in place.
        /// </summary>
        public static void ResetSleepTimer(bool includeDisplay = false)
        {
            GaltenoLog.LogDebugStatic(null, "SystemSleepManager", "ResetSleepTimer " + includeDisplay.ToString());
            try
            {
                lock (setting_lock)
                {
                    if (includeDisplay)
                        setting = ExecutionFlag.System | ExecutionFlag.Display;
                    else
                        setting = ExecutionFlag.System;

                    uint preState = SetThreadExecutionState(setting);
                    GaltenoLog.LogDebugStatic(null, "SystemSleepManager", "SetThreadExecutionState return: 0x" + preState.ToString("X8"));
                }
            }
            catch (Exception ex)
            {
                GaltenoLog.LogDebugStatic(ex, "SystemSleepManager", "Exception");
            }
        }
    }
}
