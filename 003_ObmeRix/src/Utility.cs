/*
 * Provides the Windows plumbing shared by the settings UI: registry reads, WM_COPYDATA messages
 * sent to windows found by class name, and theme resources loaded from an INI file and an image
 * folder. The send helpers find the target window, marshal the payload into unmanaged memory, wait
 * up to one second for a reply, then free the memory. When the window is absent they return zero
 * without sending. Color loading reads hexadecimal values through ReadColorIni and turns them into
 * solid and gradient brushes. Those brushes and the bitmap images enter
 * Application.Current.Resources only under keys not yet present, so the first value stored for a
 * key stays.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObmeRix.Manager;

namespace ObmeRix
{
    /// <summary>
    /// FactoryConfigPath and ConfigPath are subkey paths meant to be passed as the subKey argument
    /// of the readers below.
    /// </summary>
    class RegistryConfig
    {
        public static string FactoryConfigPath = @"SOFTWARE\BRIVERIA\FactoryConfig";
        public static string ConfigPath = @"SOFTWARE\BRIVERIA\Config";
        /// <summary>
        /// Opens the subkey read-only under HKEY_LOCAL_MACHINE and returns default(T) when the
        /// subkey or the value is missing: null for reference types, 0 for numbers. The stored
        /// object is cast directly, so T must match the registry type exactly, for example string
        /// for REG_SZ and int for REG_DWORD; a mismatch throws InvalidCastException.
        /// </summary>
        public static T ReadLocalMachineReg<T>(string subKey, string key)
        {
            var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
            if (reg == null || reg.GetValue(key) == null)
                return default(T);
            T value = (T)reg.GetValue(key);
            reg.Close();
            return value;
        }

        /// <summary>
        /// Same lookup under HKEY_CURRENT_USER, with the same missing-value and cast rules.
        /// </summary>
        public static T ReadCurrentUserReg<T>(string subKey, string key)
        {
            var reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey);
            if (reg == null || reg.GetValue(key) == null)
                return default(T);
            T value = (T)reg.GetValue(key);
            reg.Close();
            return value;
        }
    }

    class Utility
    {
        /// <summary>
        /// Message id of WM_COPYDATA. It carries a COPYDATASTRUCT pointer in lParam, which lets a
        /// process hand a memory block to a window in another process.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;

        public const int BriveriaQuickKeysMessageNum = 0x0065;   //For MacroKey and Dial
        public const int BriveriaFeatureServiceMessageNum = 0x0067;   //For splendidService
        /// <summary>
        /// Values passed as wParam of WM_COPYDATA, naming the operation the payload is for;
        /// WriteSetting sends ApplySetting with the macro-key JSON. Changing a number changes the
        /// request the receiving window sees.
        /// </summary>
        public enum AgentFunctionId//Agent communicate ID
        {
            SupportFunctionV1 = 0,
            ApplySetting = 1,
            SettingGetDial = 13,
            SettingGetMacrokey = 14,
            SET_MACROKEY_DISABLED = 15,
            Language_change = 16,
            SupportFunctionV2 = 17,
            CloseDialog = 50

        }
        /// <summary>
        /// Implicit numbering gives LEFT 0, TOP 1, WIDTH 2 and HEIGHT 3. This is the same order as
        /// the x, y, width and height strings that element puts into rect.
        /// </summary>
        public enum CPanelInfo
        {
            LEFT = 0,
            TOP,
            WIDTH,
            HEIGHT,
        }
        /// <summary>
        /// Values for the fuFlags argument of SendMessageTimeout. Both send helpers pass
        /// SMTO_NORMAL, so the wait ends only on a reply or after the timeout.
        /// </summary>
        private const int SMTO_ABORTIFHUNG = 2;
        private const int SMTO_BLOCK = 1;
        private const int SMTO_NORMAL = 0;
        private const int SMTO_NOTIMEOUTIFNOTHUNG = 8;
        private const int SMTO_ERRORONEXIT = 32;

        /// <summary>
        /// Win32 INI reader. It copies the value of key in section into retVal, truncated to size
        /// characters, or copies def when the key or file entry is absent.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key,
        string def, StringBuilder retVal, int size, string filePath);
        /// <summary>
        /// Managed mirror of the Win32 COPYDATASTRUCT. Sequential layout keeps the field order
        /// dwData, cbData, lpData that WM_COPYDATA requires.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }


        /// <summary>
        /// Returns a top-level window with the given class name. A null window name matches any
        /// title, and IntPtr.Zero means no such window exists.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Overload that marshals a COPYDATASTRUCT by reference, so lParam points at a copy that
        /// stays valid for the duration of the call.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, int Msg, int wParam,
            ref COPYDATASTRUCT lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        /// <summary>
        /// Overload taking lParam as a raw pointer, for a struct already placed in unmanaged
        /// memory.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, int Msg, int wParam,
            IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern void SetLastError(uint dwErrorCode);

        /// <summary>
        /// Window class names that FindWindow looks for. The agent receives settings; the control
        /// panel is the second target.
        /// </summary>
        public const string AgentClassName = "BriveriaDialAgent";

        public const string ControlPanelClassName = "CLASS_BRIVERIA_MACROKEY_MAIN";

        /// <summary>
        /// Sends a SettingGetInfo block instead of a string. The struct is marshalled into one
        /// CoTaskMem block, and a COPYDATASTRUCT pointing at it goes into a second block, whose
        /// address becomes lParam. dwData is 0. result stays zero when the window is missing.
        /// </summary>
        public static void SendMessageTimeoutWithStruct(string className, int functionId, string uuid, out IntPtr result)
        {
            LogManager.Log($"SendMessageTimeoutWithStruct : className = {className}, functionId = {functionId}");
            IntPtr windowHandle = FindWindow(className, null);
            result = IntPtr.Zero;

            if (windowHandle != IntPtr.Zero)
            {
                ObmeRix.Setting.SettingGetInfo getInfo = new ObmeRix.Setting.SettingGetInfo();
                getInfo.uuid = uuid;
                getInfo.titleName = GlobalVariable.frameworkTitleName;
                IntPtr sendptr = Marshal.AllocCoTaskMem(Marshal.SizeOf(getInfo));
                Marshal.StructureToPtr(getInfo, sendptr, false);

                COPYDATASTRUCT sendData = new COPYDATASTRUCT();
                sendData.dwData = new IntPtr(0);
                // cbData equals the marshalled size of SettingGetInfo, so the receiver reads
                // exactly the struct's bytes.
                sendData.cbData = Marshal.SizeOf(getInfo);
                sendData.lpData = sendptr;

                IntPtr data = Marshal.AllocCoTaskMem(Marshal.SizeOf(sendData));
                Marshal.StructureToPtr(sendData, data, false);

                // Waits up to 1000 ms for the receiver; its return value lands in result.
                SendMessageTimeout(windowHandle, WM_COPYDATA, functionId, data, SMTO_NORMAL, 1000, out result);

                // Both blocks are freed only after SendMessageTimeout returns, because the
                // receiver reads them during the call.
                Marshal.FreeCoTaskMem(data);
                Marshal.FreeCoTaskMem(sendptr);
            }
        }
        /// <summary>
        /// Sends data as a UTF-16 string, with functionId in wParam and id in dwData, so the
        /// receiver can tell requests apart by both. result stays zero when no window has the class
        /// name.
        /// </summary>
        public static void SendMessageTimeoutWithResult(string className, int functionId, string data, out IntPtr result, int id = 0)
        {
            LogManager.Log($"SendMessageTimeoutWithResult : className = {className}, functionId = {functionId}, data = {data}, id = {id}");
            IntPtr windowHandle = FindWindow(className, null);
            result = IntPtr.Zero;

            if (windowHandle != IntPtr.Zero)
            {
                // len counts UTF-16 code units. data must be non-null because Length is read here.
                int len = data.Length;
                COPYDATASTRUCT sendData = new COPYDATASTRUCT();
                sendData.dwData = new IntPtr(id);
                // Copies the string as UTF-16 with a terminating null character into unmanaged
                // memory, owned here until the FreeCoTaskMem after the call.
                sendData.lpData = Marshal.StringToCoTaskMemUni(data);
                // Byte count is two per character plus one; a 10-character string gives 21.
                sendData.cbData = 2 * len + 1;

                SendMessageTimeout(windowHandle, WM_COPYDATA, functionId, ref sendData, SMTO_NORMAL, 1000, out result);

                Marshal.FreeCoTaskMem(sendData.lpData);
            }
        }

        /// <summary>
        /// Builds the INI path by plain concatenation, so the folder strings must carry their own
        /// separators. The value is read as hexadecimal text, and Convert.ToUInt64 with base 16
        /// also accepts a leading "0x". Returns 0 when the file is missing, the key is absent
        /// (default "0") or parsing fails. AddColorToResource turns that 0 into a fully transparent
        /// brush.
        /// </summary>
        public static ulong ReadColorIni(string sectionName, string keyName)
        {
            string colorFilePath = GlobalVariable.appExeFolderPath + GlobalVariable.imgFolderPath + GlobalVariable.colorIniPath;
            if (File.Exists(colorFilePath))
            {
                // Buffer of 255 characters; GetPrivateProfileString cuts off longer values.
                StringBuilder value = new StringBuilder(255);
                GetPrivateProfileString(sectionName, keyName, "0", value, 255, colorFilePath);
                LogManager.Log($"[ReadColorIni] GetPrivateProfileString section = {sectionName}, key = {keyName}, value = {value.ToString()}");
                try
                {
                    return Convert.ToUInt64(value.ToString(), 16);
                }
                catch (Exception ex)
                {
                    LogManager.Log(ex.Message);
                }

            }

            return 0;
        }
        /// <summary>
        /// Registers each image under a fixed resource key, joining the relative path to the image
        /// folder. A file that fails to load is logged, and its key is not added.
        /// </summary>
        public static void LoadImagesFromFile()
        {
            string imagesPath = GlobalVariable.appExeFolderPath + GlobalVariable.imgFolderPath;
            AddBitmapImageToResource("ComboBoxImgExpand", imagesPath + @"ControlSetting\Common\briveria_proart_sw_ico_arrow_expansion_n.png");
            AddBitmapImageToResource("ComboBoxImgCollapsed", imagesPath + @"ControlSetting\Common\briveria_proart_sw_ico_arrow_collapse_n.png");
            AddBitmapImageToResource("ComboBoxImgCheck", imagesPath + @"ControlSetting\Common\briveria_pa_icon_system_check.png");
            AddBitmapImageToResource("InformationImg", imagesPath + @"ControlSetting\Common\briveria_proart_sw_ico_help_n.png");
            AddBitmapImageToResource("InformationHoverImg", imagesPath + @"ControlSetting\Common\briveria_proart_sw_ico_help_h.png");
            AddBitmapImageToResource("EditCloseImg", imagesPath + @"ControlSetting\Common\briveria-proart-pa-btn-cancel.png");
            AddBitmapImageToResource("SwitchBtnOffImg", imagesPath + @"ControlSetting\Common\briveria-proart-pa-btn-switch-off.png");
            AddBitmapImageToResource("TabBtnSelectedImg", imagesPath + @"ControlSetting\Common\briveria_pa_tapbar_item_bg_s.png");
            AddBitmapImageToResource("CommonBtnBackgroundImg", imagesPath + @"ControlSetting\Common\briveria-proart-pa-btn-n.png");
            AddBitmapImageToResource("RadioBtnSelectedImg", imagesPath + @"ControlSetting\Common\briveria_proart_sw_ico_radio_btn_on_n.png");
            AddBitmapImageToResource("RadioBtnUnSelectedImg", imagesPath + @"ControlSetting\Common\briveria_proart_sw_ico_radio_btn_off_n.png");
            AddBitmapImageToResource("RadioBtnDisableSelectedImg", imagesPath + @"ControlSetting\Common\briveria_proart_sw_ico_radio_btn_on_d.png");
            AddBitmapImageToResource("RadioBtnDisableUnSelectedImg", imagesPath + @"ControlSetting\Common\briveria_proart_sw_ico_radio_btn_off_d.png");
            AddBitmapImageToResource("MSDialDecorationImg", imagesPath + @"ControlSetting\Common\briveria_pa_img_empty_in_app_function.png");


            // Normal and hover images are paired by key name, such as AddFunctionIcon and
            // AddFunctionIconHover. Both must be present for a control that switches between them.
            AddBitmapImageToResource("AddFunctionIcon", imagesPath + @"ControlSetting\Common\briveria_proart_sw_ico_add_n.png");
            AddBitmapImageToResource("AddFunctionIconHover", imagesPath + @"ControlSetting\Common\briveria_proart_sw_ico_add_s.png");

            AddBitmapImageToResource("AddSubFunctionIcon", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_add_new_function_n.png");
            AddBitmapImageToResource("AddSubFunctionIconHover", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_add_new_function_s.png");

            AddBitmapImageToResource("AddSubFunctionRightArrow", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_cs_arrow_n.png");
            AddBitmapImageToResource("AddSubFunctionRightArrowHover", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_cs_arrow_h.png");

            AddBitmapImageToResource("AddGroupIcon", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_add_group_n.png");
            AddBitmapImageToResource("AddGroupIconHover", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_add_group_s.png");

            AddBitmapImageToResource("GarbageBinIcon", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_delete_n.png");
            AddBitmapImageToResource("GarbageBinIconHover", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_delete_s.png");

            AddBitmapImageToResource("MoveIcon", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_move_n.png");
            AddBitmapImageToResource("MoveIconHover", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_move_s.png");

            AddBitmapImageToResource("GroupNameEditImg", imagesPath + @"ControlSetting\Dial\briveria_pa_dialog_ic_edit_n.png");
            AddBitmapImageToResource("GroupNameEditImgHover", imagesPath + @"ControlSetting\Dial\briveria_pa_dialog_ic_edit_h.png");

            AddBitmapImageToResource("GroupNameClearImg", imagesPath + @"ControlSetting\Dial\briveria_pa_dialog_ic_clear_n.png");
            AddBitmapImageToResource("GroupNameClearImgHover", imagesPath + @"ControlSetting\Dial\briveria_pa_dialog_ic_clear_h.png");

            AddBitmapImageToResource("GroupIcon", imagesPath + @"ControlSetting\Dial\S14_briveria_proart_sw_ico_group_80_n.png");
            AddBitmapImageToResource("GroupIconHover", imagesPath + @"ControlSetting\Dial\S14_briveria_proart_sw_ico_group_80_s.png");

            // The preference icon has a third key for its selected state besides normal and hover.
            AddBitmapImageToResource("PreferIcon", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_preference_settings_n.png");
            AddBitmapImageToResource("PreferIconHover", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_preference_settings_h.png");
            AddBitmapImageToResource("PreferIconSelected", imagesPath + @"ControlSetting\Dial\briveria_proart_sw_ico_preference_settings_s.png");


            // Images for the macro-key component kinds, keyed by name: button, dial, slider,
            // horizontal slider and wheel.
            AddBitmapImageToResource("MarcokeyButtonImage", imagesPath + @"ControlSetting\MacroKey\briveria-proart-pa-btn-button@2x.png");
            AddBitmapImageToResource("DialImage", imagesPath + @"ControlSetting\MacroKey\briveria-proart-pa-btn-dial@2x.png");
            AddBitmapImageToResource("SliderImage", imagesPath + @"ControlSetting\MacroKey\briveria-proart-pa-btn-slider@2x.png");
            AddBitmapImageToResource("HorizontalSliderImage", imagesPath + @"ControlSetting\MacroKey\briveria-proart-pa-btn-horizontal-slider@2x.png");
            AddBitmapImageToResource("WheelImage", imagesPath + @"ControlSetting\MacroKey\briveria-proart-pa-btn-wheel@2x.png");
        }

        /// <summary>
        /// Each name serves as both the INI key in section "Colors" and the resource key, so
        /// renaming one needs the other to match.
        /// </summary>
        public static void LoadColorsFromFile()
        {
            var colorsName = new string[] {  "MainWindowTitleColorBrush",
                                            "MainColorBrush",
                                            "SubColorBrush",
                                            "NormalTextColor",
                                            "InactiveTextColor",
                                            "LineBrush",
                                            "SeparationLineBrush",
                                            "BorderBrush",
                                            "ShadowBrush",
                                            "TreeItemNormalBackgroundBrush",
                                            "TreeItemHoverBackgroundBrush",
                                            "TreeItemMovingBackgroundBrush",
                                            "ComboboxCollaspBackgroundBrush",
                                            "ComboboxPopupBackgroundBrush",
                                            "ComboboxBorderBrush",
                                            "ComboboxHoverBackgroundBrush",
                                            "ControlPanelEmptyGridBackgroundBrush",
                                            "ControlPanelComponentBackgroundBrush",
                                            "ControlPanelGridSeparatorBrush",
                                            "ControlPanelAddContextMenuBackgroundBrush",
                                            "ControlPanelAddContextMenuHoverBrush",
                                            "RadioButtonDisableBrush",
                                            "ScrollBarThumbBrush",
                                            "ScrollBarTrackBrush",
                                            "CommonButtonBorderBrush",
                                            "SpecialButtonBorderBrush",
                                            "SpecialButtonDisableBorderBrush",
                                            "SpecialButtonTextBrush",
                                            "SpecialButtonHoverBrush",
                                            "SpecialButtonPressBrush",
                                            "SpecialButtonDisableBrush",
                                            "DialogTitleBrush",
                                            "DialogBorderBrush",
                                            "CheckboxBorderBrush",
                                            "CheckboxNormalBackgroundBrush",
                                            "CheckboxSelectBackgroundBrush",
                                            "PopupBorderBrush",
                                            "PopupShadowBrush",
                                            "PopupBackgroundBrush"
                                        };

            // A missing key yields 0, which gives a transparent brush rather than an error.
            for (var i = 0; i < colorsName.Length; i++)
            {
                ulong color = ReadColorIni("Colors", colorsName[i]);
                AddColorToResource(colorsName[i], color);
            }

            // Each gradient reads three keys, the name plus "Start", "End" and "Vertical", for
            // example SubColorGradientBrushStart.
            var gradientColorsName = new string[] {
                                                    "SubColorGradientBrush",
                                                    "VerticalSubColorGradientBrush",
                                                    "TopShadowGradientBrush",
                                                    "BottomShadowGradientBrush"
                                                  };

            for (var i = 0; i < gradientColorsName.Length; i++)
            {
                ulong startColor = ReadColorIni("GradientColors", gradientColorsName[i] + "Start");
                ulong endColor = ReadColorIni("GradientColors", gradientColorsName[i] + "End");
                // Any nonzero Vertical value, such as 1, makes the gradient run top to bottom. A
                // value of 0, or a missing key, keeps the LinearGradientBrush default diagonal
                // from (0,0) to (1,1).
                bool vertical = (ReadColorIni("GradientColors", gradientColorsName[i] + "Vertical") == 0 ? false : true);
                AddGradientColorToResource(gradientColorsName[i], vertical, startColor, endColor);
            }

        }
        /// <summary>
        /// Builds the image from the path as an absolute URI, so a relative path makes the Uri
        /// constructor throw, and the exception is only logged. If the key already exists, the new
        /// image is discarded.
        /// </summary>
        public static void AddBitmapImageToResource(string key, string imgPath)
        {
            try
            {
                BitmapImage image = new BitmapImage(new Uri(imgPath));
                if (!Application.Current.Resources.Contains(key))
                    Application.Current.Resources.Add(key, image);
            }
            catch (System.Exception ex)
            {
                LogManager.Log(ex.Message);
            }
        }
        /// <summary>
        /// Unpacks a 0xAARRGGBB value. Byte 0 goes to the blue channel even though it is held in
        /// the variable named red, and byte 2 goes to red. For 0x80336699 this gives alpha 0x80,
        /// red 0x33, green 0x66 and blue 0x99.
        /// </summary>
        public static void AddColorToResource(string key, ulong color)
        {
            byte red = (byte)((color >> 0) & 0xff);
            byte green = (byte)((color >> 8) & 0xff);
            byte blue = (byte)((color >> 16) & 0xff);
            byte alpha = (byte)((color >> 24) & 0xff);

            SolidColorBrush scb = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                                                                            alpha,
                                                                            blue,
                                                                            green,
                                                                            red));

            // An existing key is left alone, so loading again cannot replace a color set earlier.
            if (!Application.Current.Resources.Contains(key))
                Application.Current.Resources.Add(key, scb);
        }
        /// <summary>
        /// Uses the same byte layout as AddColorToResource for both ends. The start color becomes
        /// the stop at 0.0 and the end color the stop at 1.0.
        /// </summary>
        public static void AddGradientColorToResource(string key, bool vertical, ulong startColor, ulong endColor)
        {
            byte startRed = (byte)((startColor >> 0) & 0xff);
            byte startGreen = (byte)((startColor >> 8) & 0xff);
            byte startBlue = (byte)((startColor >> 16) & 0xff);
            byte startAlpha = (byte)((startColor >> 24) & 0xff);

            byte endRed = (byte)((endColor >> 0) & 0xff);
            byte endGreen = (byte)((endColor >> 8) & 0xff);
            byte endBlue = (byte)((endColor >> 16) & 0xff);
            byte endAlpha = (byte)((endColor >> 24) & 0xff);

            GradientStopCollection gsc = new GradientStopCollection() {
                        new GradientStop(System.Windows.Media.Color.FromArgb(startAlpha,
                                                                             startBlue,
                                                                             startGreen,
                                                                             startRed),
                                         0.0),
                        new GradientStop(System.Windows.Media.Color.FromArgb(endAlpha,
                                                                             endBlue,
                                                                             endGreen,
                                                                             endRed),
                                         1.0)
                    };
            LinearGradientBrush brush = new LinearGradientBrush(gsc);
            // Moves the axis to run from top center to bottom center instead of the default
            // diagonal.
            if (vertical)
            {
                brush.StartPoint = new System.Windows.Point(0.5, 0.0);
                brush.EndPoint = new System.Windows.Point(0.5, 1.0);
            }
            if (!Application.Current.Resources.Contains(key))
                Application.Current.Resources.Add(key, brush);
        }

        /// <summary>
        /// Lower-cases the name with the current culture and compares it against six fixed page
        /// names, so matching ignores case. A null pagename throws at ToLower.
        /// </summary>
        public static bool IsDefaultApp(string pagename)
        {
            string lowerPageName = pagename.ToLower();
            if (lowerPageName == "photoshop" || lowerPageName == "after effects" || lowerPageName == "lightroom classic" || lowerPageName == "premiere pro" || lowerPageName == "illustrator" || lowerPageName == "system")
            {
                return true;
            }
            return false;
        }
    }
}
