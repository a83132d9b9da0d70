/*
 * Holds process-wide values read once at type initialization: the local app-data folder, the
 * folder holding the exe with subfolder names meant to be appended to it, and the old names that
 * settings upgrades rewrite to a new one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;

namespace SylaVo
{
    class GlobalVariable
    {
        public const string appTitle = "SylaVo";
        public static string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        static string processname = Process.GetCurrentProcess().ProcessName;
        static string fullpath = Process.GetCurrentProcess().MainModule.FileName;
        /// <summary>
        /// Cuts the exe path just before the last occurrence of the process name, e.g.
        /// "C:\App\SylaVo.exe" gives "C:\App\", which ends in a separator so the subfolder names
        /// below can be joined with plain string concatenation.
        /// </summary>
        public static string appExeFolderPath = fullpath.Substring(0, fullpath.LastIndexOf(processname));
        public static string settingFolderPath = @"Settings/";
        public static string extensionFolderPath = @"Extensions/";

        public static List<string> AE_oldName = new List<string>() { "AfterEffects" };
        public static string AE_newName = @"After Effects";
    }
}
