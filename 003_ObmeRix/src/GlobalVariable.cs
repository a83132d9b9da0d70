using System;
using System.Collections.Generic;
using System.IO;
using ObmeRix.Manager;
using ObmeRix.Setting;

namespace ObmeRix
{
    class GlobalVariable
    {
        public static string frameworkTitleName = "ObmeRix";
        public static string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static string appExeFolderPath = AppDomain.CurrentDomain.BaseDirectory;
        public static string imgFolderPath = @"Images\";
        public static string colorIniPath = @"ControlSetting\Color.ini";
        public static int default_width = 32;
        public static int default_height = 8;
        public static MacroKeySetting macrokey_setting = new MacroKeySetting();
        public static List<Config> support_function_setting = new List<Config>();
        public static IniFileManager prefIni = new IniFileManager(Path.Combine(appDataPath, "ControlSetting", "Preference.ini"));
    }
}
