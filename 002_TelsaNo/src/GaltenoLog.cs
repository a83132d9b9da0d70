/*
 * Supplies prefixed logging helpers to derived classes and static callers, and sends every line to
 * Logger.Instance. A debug flag, zawdbg_en, is set once when the type is initialised, depending on
 * whether a marker file exists under ProgramData. While the flag is set, exception messages,
 * including the inner exception's message, are added to the logged text. Otherwise exceptions
 * passed in are left out entirely. Each helper produces "[class] message: line" unless onlymsg is
 * true, in which case the message goes out as given. LogCritical, LogFatalCritical and
 * LogCriticalStatic go to Logger.LogCritical, and every other helper goes to Logger.LogTrace.
 */
using System;
using System.Runtime.CompilerServices;

namespace BRIVERIA.Galteno
{
    public class GaltenoLog
    {
        /// <summary>
        /// This becomes the bracketed prefix. The parameterless constructor fills it from the
        /// runtime type, so a GaltenoAgent instance logs as "[GaltenoAgent]".
        /// </summary>
        string _classname = string.Empty;
        /// <summary>
        /// Checked only in the static constructor. Creating or deleting the marker file while the
        /// process runs has no effect until the type is loaded again in a new process.
        /// </summary>
        static bool zawdbg_en = false;
        static string zawdbg_path = FileManager.Utility.KnownFolders.GetPath(FileManager.Utility.KnownFolder.ProgramData) + "/ASUS/BRIVERIA System Control Interface/LinktoMyBRIVERIA/zawdbg";

        /// <summary>
        /// Runs once, before the first use of the type, so every instance and the static helpers
        /// share a single value of the flag.
        /// </summary>
        static GaltenoLog()
        {
            if (System.IO.File.Exists(zawdbg_path))
            {
                zawdbg_en = true;
            }
        }

        public GaltenoLog()
        {
            _classname = this.GetType().Name;
        }

        public GaltenoLog(string classname)
        {
            _classname = classname;
        }


        protected void LogCritical(string message, Exception ex = null, bool onlymsg = false, [CallerLineNumber] int lineNumber = 0)
        {
            string output = string.Empty;
            string et = string.Empty;
            if (zawdbg_en)
            {
                // The exception text is built only while the flag is set. Without it, et stays
                // empty and ex is ignored.
                et = ex != null ? " : " + ex?.Message + ":" + ex?.InnerException?.Message : "";
            }

            if (onlymsg)
            {
                output = message;
            }
            else
            {
                output = "[" + _classname + "] " + message + et + ": " + lineNumber;
            }
            Logger.Instance.LogCritical(output);
        }

        /// <summary>
        /// Same formatting as LogCritical, but the line is written through LogTrace.
        /// </summary>
        protected void LogInfo(string message, Exception ex = null, bool onlymsg = false, [CallerLineNumber] int lineNumber = 0)
        {
            string output = string.Empty;
            string et = string.Empty;
            if (zawdbg_en)
            {
                et = ex != null ? " : " + ex?.Message + ":" + ex?.InnerException?.Message : "";
            }

            if (onlymsg)
            {
                output = message;
            }
            else
            {
                output = "[" + _classname + "] " + message + et + ": " + lineNumber;
            }
            
            Logger.Instance.LogTrace(output);
        }

        /// <summary>
        /// Same text as LogInfo and the same LogTrace target, so the two cannot be told apart in
        /// the output.
        /// </summary>
        protected void LogDebug(string message, Exception ex = null, bool onlymsg = false, [CallerLineNumber] int lineNumber = 0)
        {
            string output = string.Empty;
            string et = string.Empty;
            if (zawdbg_en)
            {
                et = ex != null ? " : " + ex?.Message + ":" + ex?.InnerException?.Message : "";
            }

            if (onlymsg)
            {
                output = message;
            }
            else
            {
                output = "[" + _classname + "] " + message + et + ": " + lineNumber;
            }
            
            Logger.Instance.LogTrace(output);
        }

        /// <summary>
        /// Same format, written through LogTrace.
        /// </summary>
        protected void LogError(string message, Exception ex = null, bool onlymsg = false, [CallerLineNumber] int lineNumber = 0)
        {
            string output = string.Empty;
            string et = string.Empty;
            if (zawdbg_en)
            {
                et = ex != null ? " : " + ex?.Message + ":" + ex?.InnerException?.Message : "";
            }

            if (onlymsg)
            {
                output = message;
            }
            else
            {
                output = "[" + _classname + "] " + message + et + ": " + lineNumber;
            }
            
            Logger.Instance.LogTrace(output);
        }

        /// <summary>
        /// Same format, written through LogTrace.
        /// </summary>
        protected void LogVerbose(string message, Exception ex = null, bool onlymsg = false, [CallerLineNumber] int lineNumber = 0)
        {
            string output = string.Empty;
            string et = string.Empty;
            if (zawdbg_en)
            {
                et = ex != null ? " : " + ex?.Message + ":" + ex?.InnerException?.Message : "";
            }

            if (onlymsg)
            {
                output = message;
            }
            else
            {
                output = "[" + _classname + "] " + message + et + ": " + lineNumber;
            }
            
            Logger.Instance.LogTrace(output);
        }

        /// <summary>
        /// Same format, written through LogTrace.
        /// </summary>
        protected void LogWarning(string message, Exception ex = null, bool onlymsg = false, [CallerLineNumber] int lineNumber = 0)
        {
            string output = string.Empty;
            string et = string.Empty;
            if (zawdbg_en)
            {
                et = ex != null ? " : " + ex?.Message + ":" + ex?.InnerException?.Message : "";
            }

            if (onlymsg)
            {
                output = message;
            }
            else
            {
                output = "[" + _classname + "] " + message + et + ": " + lineNumber;
            }

            Logger.Instance.LogTrace(output);
        }

        /// <summary>
        /// Here the exception comes first and is joined with ":" without spaces, giving for example
        /// "[C] msg:err:inner: 12". With onlymsg, that exception text is still included while the
        /// flag is set.
        /// </summary>
        protected void LogFatal(Exception exception, string message, bool onlymsg = false, [CallerLineNumber] int lineNumber = 0)
        {
            string output = string.Empty;
            string lastmsg = message;
            if (exception != null)
            {
                if (zawdbg_en)
                {
                    lastmsg = message + ":" + exception?.Message + ":" + exception?.InnerException?.Message;
                }
                else
                {
                    lastmsg = message;
                }
            }
            else
            {
                lastmsg = message;
            }

            if (onlymsg)
            {
                output = lastmsg;
            }
            else
            {
                output = "[" + _classname + "] " + lastmsg + ": " + lineNumber;
            }

            Logger.Instance.LogTrace(output);
        }

        /// <summary>
        /// Same composition as LogFatal, but written through LogCritical.
        /// </summary>
        protected void LogFatalCritical(Exception exception, string message, bool onlymsg = false, [CallerLineNumber] int lineNumber = 0)
        {
            string output = string.Empty;
            string lastmsg = message;
            if (exception != null)
            {
                if (zawdbg_en)
                {
                    lastmsg = message + ":" + exception?.Message + ":" + exception?.InnerException?.Message;
                }
                else
                {
                    lastmsg = message;
                }
            }
            else
            {
                lastmsg = message;
            }

            if (onlymsg)
            {
                output = lastmsg;
            }
            else
            {
                output = "[" + _classname + "] " + lastmsg + ": " + lineNumber;
            }

            Logger.Instance.LogCritical(output);
        }

        /// <summary>
        /// Static, so it can be used by types that do not derive from this class. The caller passes
        /// the class name, and the exception is joined with " : ".
        /// </summary>
        public static void LogDebugStatic(Exception exception, string classname, string message, bool onlymsg = false, [CallerLineNumber] int lineNumber = 0)
        {
            string output = string.Empty;
            string lastmsg = message;
            if (exception != null)
            {
                if (zawdbg_en)
                {
                    lastmsg = message + " : " + exception?.Message + ":" + exception?.InnerException?.Message;
                }
                else
                {
                    lastmsg = message;
                }
            }
            else
            {
                lastmsg = message;
            }

            if (onlymsg)
            {
                output = lastmsg;
            }
            else
            {
                output = "[" + classname + "] " + lastmsg + ": " + lineNumber;
            }
            
            Logger.Instance.LogTrace(output);
        }

        /// <summary>
        /// Static counterpart that writes through LogCritical, using the same " : " separator as
        /// LogDebugStatic.
        /// </summary>
        public static void LogCriticalStatic(Exception exception, string classname, string message, bool onlymsg = false, [CallerLineNumber] int lineNumber = 0)
        {
            string output = string.Empty;
            string lastmsg = message;
            if (exception != null)
            {
                if (zawdbg_en)
                {
                    lastmsg = message + " : " + exception?.Message + ":" + exception?.InnerException?.Message;
                }
                else
                {
                    lastmsg = message;
                }
            }
            else
            {
                lastmsg = message;
            }

            if (onlymsg)
            {
                output = lastmsg;
            }
            else
            {
                output = "[" + classname + "] " + lastmsg + ": " + lineNumber;
            }

            Logger.Instance.LogCritical(output);
        }
    }
}
