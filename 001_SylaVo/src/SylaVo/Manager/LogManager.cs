/*
 * Formats a message with the time, calling member and line, then writes it to the console and the
 * event source, and also appends it to a log file in local app data only when that file existed as
 * the class was first used.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace SylaVo.Manager
{
    class LogManager
    {
        private static string path = GlobalVariable.appDataPath;
        private static string filename = Path.Combine(path, GlobalVariable.appTitle + ".log");
        /// <summary>
        /// Read once at type initialization, so creating the log file later does not turn file
        /// logging on until the process restarts.
        /// </summary>
        private static bool isWriteLog = File.Exists(filename);
        public static void Log(string message, [CallerMemberName]string memberName = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            string msg = String.Format("[{0}][{1}][{2}]: {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), memberName, sourceLineNumber, message);

            if (isWriteLog)
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                if (!File.Exists(filename))
                {
                    // Create a file to write to.
                    using (StreamWriter writerLog = File.CreateText(filename))
                    {
                        writerLog.WriteLine(msg);
                        writerLog.Close();
                    }
                }
                else
                {
                    using (StreamWriter writerLog = File.AppendText(filename))
                    {
                        writerLog.WriteLine(msg);
                        writerLog.Close();
                    }
                }
            }

            Console.WriteLine(msg);
            AppEventSource.Log.LogEvent(msg);
        }
    }
}
