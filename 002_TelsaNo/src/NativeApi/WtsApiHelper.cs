using System;
using System.Runtime.InteropServices;
using System.Web;

namespace BRIVERIA.Galteno.NativeApi
{
    public class WtsApiHelper
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool LockWorkStation();

        /// <summary>
        /// Returns 0xFFFFFFFF when no session is attached to the console, which reads as -1 through
        /// this signature.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern Int32 WTSGetActiveConsoleSessionId();

        /// <summary>
        /// A handle to the WTSD server containing the specified session.
        /// </summary>
        public static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        static extern int WTSEnumerateSessions(
            System.IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
            [MarshalAs(UnmanagedType.U4)] Int32 Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        /// <summary>
        /// The buffer returned in ppBuffer is unmanaged and must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQuerySessionInformation(
            System.IntPtr hServer, Int32 sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out UInt32 pBytesReturned);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSConnectSessionW(
            int sessionId,
            int targetSessionId,
            [MarshalAs(UnmanagedType.LPWStr)]string password,
            bool bWait);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Only meaningful right after a failed call to an import declared with SetLastError =
        /// true, before any other interop call overwrites the saved code.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
