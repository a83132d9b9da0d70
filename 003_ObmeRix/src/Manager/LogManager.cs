/*
 * Builds each log line from the time, the calling member and the line number (filled in at the
 * call site), then writes it to the console and to an event source. It also appends the line to
 * ControlSetting.log under the app data path, but only when that file already existed as the class
 * started.
 */
using System;
using System.Diagnostics.Tracing;
using System.IO;
using System.Runtime.CompilerServices;

namespace ObmeRix.Manager
{
    [EventSource(Name = "Control Panel Settings", Guid = "{7DEE26AB-3737-46FD-83FC-4140F4D756F5}")]
    public sealed class AppEventSource : EventSource
    {
        public static AppEventSource Log = new AppEventSource();

        [Event(1)]
        public void LogEvent(string message) {
            WriteEvent(1, message);
        }
    }

    class LogManager
    {
        private static string path = GlobalVariable.appDataPath;
        private static string filename = Path.Combine(path, "ControlSetting.log");
        /// <summary>
        /// Read once when the class starts: creating the file later enables nothing until the next
        /// run, so the CreateText branch below runs only if the file was removed in the meantime.
        /// </summary>
        private static bool isWriteLog = File.Exists(filename);

        public static void Log(string message,
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Shape: [yyyy-MM-dd HH:mm:ss][member][line]: message.
            string logMsg = string.Format("[{0}][{1}][{2}]: {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), memberName, sourceLineNumber, message);

            if (isWriteLog)
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                if (!File.Exists(filename))
                {
                    using (StreamWriter sw = File.CreateText(filename))
                    {
                        sw.WriteLine(logMsg);
                        sw.Close();
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(filename))
                    {
                        sw.WriteLine(logMsg);
                        sw.Close();
                    }
                }
            }
            Console.WriteLine(logMsg);
            AppEventSource.Log.LogEvent(logMsg);
        }
    }
}
