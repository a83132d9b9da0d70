/*
 * Shows the message panel as a modal window and turns its button events into a nullable bool
 * result. ShowCommonDialog builds the window, copies the text and visibility arguments onto
 * DialogName, sets the owner and blocks in ShowDialog. When loaded, the window copies the
 * application main window's maximized state, or its position and size, so it covers the same area.
 * The OK and cancel handlers set DialogResult to true or false; in WPF this closes a modal window
 * and becomes ShowDialog's return value.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObmeRix.Component.Common
{
    /// <summary>
    /// CommonDialogWindow.xaml 的互動邏輯
    /// </summary>
    public partial class CommonDialogWindow : Window
    {
        public CommonDialogWindow()
        {
            InitializeComponent();
        }

        private void CommonDialogWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Application.Current.MainWindow.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.Left = System.Windows.Application.Current.MainWindow.Left;
                this.Top = System.Windows.Application.Current.MainWindow.Top;
                this.Width = System.Windows.Application.Current.MainWindow.Width;
                this.Height = System.Windows.Application.Current.MainWindow.Height;
            }
        }

        static public bool? ShowCommonDialog(string content, string OKText, string CancelText, Visibility cancel_visibility, Window owner)
        {
            CommonDialogWindow WarningWindow = new CommonDialogWindow();

            WarningWindow.DialogName.ContentText = content;
            WarningWindow.DialogName.OKBtnText = OKText;
            WarningWindow.DialogName.CancelBtnText = CancelText;
            WarningWindow.DialogName.CancelBtnVisibility = cancel_visibility;

            WarningWindow.Owner = owner;
            return WarningWindow.ShowDialog();
        }

        private void DialogName_OKBtnClick(object sender, EventArgs e)
        {
            this.DialogResult = true;
        }

        private void DialogName_CancelBtnClick(object sender, EventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
