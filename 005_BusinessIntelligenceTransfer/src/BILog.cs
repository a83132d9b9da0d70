/*
 * Sends diagnostic messages to a native trace function and, when file_output_mode is set, also
 * appends them with a timestamp to a log file. Every Write overload ends in Write(int, string).
 * That method builds the file path and text outside the lock. Then, under one lock, it appends to
 * the file and calls the critical or normal trace by level. Log, LogCritical and LogError all
 * write at level 1 with the caller's line number added. Native call failures are swallowed, and
 * file failures only reach Trace.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace BusinessIntelligenceTransfer
{
    public static class BILog
    {
        /// <summary>
        /// Serializes the file append and the native trace call, so lines from concurrent callers
        /// don't interleave.
        /// </summary>
        private static object _thisLock = new object();

        /// <summary>
        /// When false, Write returns at once, so neither the file nor the native trace sees the
        /// message.
        /// </summary>
        public static bool enablelog = true;

        public static bool file_output_mode = false;

        /// <summary>
        /// Base folder for the log file. If it is empty when file mode writes, it is set once to
        /// the common application data folder and kept.
        /// </summary>
        public static string FilePath { get; set; }

        private static readonly string _coreCommonDataPath = Path.Combine("BRIVERIA", "BRIVERIA System Control Interface", "BriveriaSoftwareManager");

        [DllImport("BriveriaADServiceAgent.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TraceOutput(int len, IntPtr ptr);

        [DllImport("BriveriaADServiceAgent.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TraceOutputCritical(int len, IntPtr ptr);

        public static void TraceOut(string msg)
        {
            try
            {
                byte[] data = Encoding.Unicode.GetBytes(msg);
                // UTF-16 takes two bytes per char, so a message over 5120 chars is dropped
                // silently rather than truncated.
                if (data.Length > 10240) { return; }
                // Pinning stops the GC from moving the buffer while native code reads it through
                // the raw pointer. The finally unpins even if the call throws.
                GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    IntPtr pdata = pin.AddrOfPinnedObject();
                    TraceOutput(data.Length, pdata);
                }
                finally
                {
                    pin.Free();
                }
            }
            catch { }
        }

        public static void TraceOutCritical(string msg)
        {
            try
            {
                byte[] data = Encoding.Unicode.GetBytes(msg);
                if (data.Length > 10240) { return; }
                GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    IntPtr pdata = pin.AddrOfPinnedObject();
                    TraceOutputCritical(data.Length, pdata);
                }
                finally
                {
                    pin.Free();
                }
            }
            catch { }
        }

        /// <summary>
        /// write log.
        /// </summary>
        /// <param name="format">format string</param>
        /// <param name="arg">arguments</param>
        public static void Write(string format, params object[] arg)
        {
            // This overload has no level argument and logs at level 1, the critical trace, not
            // level 0.
            Write(1, String.Format(format, arg));
        }

        /// <summary>
        /// write log by specified log level.
        /// </summary>
        /// <param name="level">log lolel. 0 = normal, 1 = critical/error</param>
        /// <param name="format">format string</param>
        /// <param name="arg">arguments</param>
        public static void Write(int level, string format, params object[] arg)
        {
            Write(level, String.Format(format, arg));
        }

        /// <summary>
        /// write log.
        /// </summary>
        /// <param name="level">log lolel. 0 = normal, 1 = critical/error</param>
        /// <param name="message">message string to log</param>
        public static void Write(int level, string message)
        {
            if (enablelog)
            {
                try
                {
                    string logPath = "";
                    string logMesg = "";
                    string logText = "";

                    if (file_output_mode)
                    {
                        if (String.IsNullOrEmpty(FilePath))
                        {
                            FilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        }

                        // The log file sits under a fixed relative subfolder of FilePath, which is
                        // created below if missing.
                        logPath = Path.Combine(FilePath, _coreCommonDataPath, "BILogger.log");

                        FileInfo f = new FileInfo(logPath);
                        if (!f.Directory.Exists)
                        {
                            f.Directory.Create();
                        }

                        // The timestamp uses local time to the millisecond.
                        logText = String.Format("{0:yyyy/MM/dd HH:mm:ss.fff} {1}", DateTime.Now, message) + Environment.NewLine;
                    }

                    logMesg = String.Format("{0}", message);

                    lock (_thisLock)
                    {
                        if (file_output_mode)
                        {
                            // ASCII encoding turns any non-ASCII character into '?' in the file,
                            // while the native trace gets the UTF-16 text.
                            File.AppendAllText(logPath, logText, Encoding.ASCII);
                        }

                        // Any level other than 1, including 0 or negative values, goes to the
                        // normal trace.
                        if (level == 1)
                        {
                            TraceOutCritical(logMesg);
                        }
                        else
                        {
                            TraceOut(logMesg);
                        }
                    }

                }
                catch (Exception exception)
                {
                    Trace.WriteLine(exception.Message);
                }
            }
        }

        public static void Log(string module, string message, [CallerLineNumber] int lineNumber = 0)
        {
            Write(1, "[" + module + "] " + message + ": " + lineNumber.ToString());
        }

        public static void LogCritical(string module, string message, [CallerLineNumber] int lineNumber = 0)
        {
            Write(1, "[" + module + "] " + message + ": " + lineNumber.ToString());
        }

        public static void LogError(string module, string message, [CallerLineNumber] int lineNumber = 0)
        {
            Write(1, "[" + module + "] " + message + ": " + lineNumber.ToString());
        }
    }
}
