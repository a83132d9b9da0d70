/*
 * This preference dialog edits the OSD enable flag, which is kept as a string in the shared
 * GlobalVariable.macrokey_setting. The constructor loads the current flag into the toggle, and the
 * Loaded handler places the window over the main window. Save writes the toggle back to the flag
 * and then calls SettingManager.WriteSetting. The dialog closes with a true result only when that
 * write reports success.
 */
using ObmeRix.Manager;
using ObmeRix.Setting;
using System;
using System.Windows;


namespace ObmeRix.Component.Common
{
    /// <summary>
    /// PreferenceDialogWindow.xaml 的互動邏輯
    /// </summary>
    public partial class PreferenceDialogWindow : Window
    {
        public PreferenceDialogWindow()
        {

            InitializeComponent();
            LogManager.Log("ReadConfig_Value");
            ReadConfig_Value();
        }
        private void PreferenceDialogWindow_Loaded(object sender, RoutedEventArgs e)
        {

            if (Application.Current.MainWindow.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Maximized;
                return;
            }
            this.Left = Application.Current.MainWindow.Left;
            this.Top = Application.Current.MainWindow.Top;
            this.Width = Application.Current.MainWindow.Width;
            this.Height = Application.Current.MainWindow.Height;

        }
        private void OnSaveBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsChecked is a nullable bool, so an indeterminate toggle is saved as "false".
                if (EnableOSD_ToggleButton.IsChecked == true)
                {
                    GlobalVariable.macrokey_setting.osd_enable = "true";
                }
                else
                {
                    GlobalVariable.macrokey_setting.osd_enable = "false";
                }
            }
            catch (Exception ex)
            {
                LogManager.Log(ex.Message);
            }

            // If the write reports failure, DialogResult stays unset and the dialog remains open.
            if (SettingManager.WriteSetting())
            {
                DialogResult = true;
            }

        }

        private void OnCancelBtnClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void ReadConfig_Value()
        {
            try
            {
                // The comparison ignores case, and any other value leaves the toggle unchecked. A
                // null flag throws here, gets logged, and leaves the toggle as it was.
                if (GlobalVariable.macrokey_setting.osd_enable.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    EnableOSD_ToggleButton.IsChecked = true;
                }
                else
                {
                    EnableOSD_ToggleButton.IsChecked = false;
                }
            }
            catch (Exception e)
            {
                LogManager.Log(e.Message);
            }

        }

        private void EnableOSD_ToggleButton_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
