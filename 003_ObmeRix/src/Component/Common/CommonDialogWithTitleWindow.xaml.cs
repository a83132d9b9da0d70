/*
 * A modal window that hosts the titled dialog control named DialogName and turns its button events
 * into a DialogResult. ShowCommonDialog builds the window, copies its arguments into the inner
 * control, sets the owner and blocks on ShowDialog. It returns true for OK, false for Cancel, or
 * null if the window closes some other way.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObmeRix.Component.Common
{
    /// <summary>
    /// CommonDialogWithTitleWindow.xaml 的互動邏輯
    /// </summary>
    public partial class CommonDialogWithTitleWindow : Window
    {
        public CommonDialogWithTitleWindow()
        {
            InitializeComponent();
        }

        private void CommonDialogWithTitleWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Application.Current.MainWindow must already exist when this window loads. The dialog
            // then matches the main window, either maximized or at the same position and size.
            if (Application.Current.MainWindow.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.Left = Application.Current.MainWindow.Left;
                this.Top = Application.Current.MainWindow.Top;
                this.Width = Application.Current.MainWindow.Width;
                this.Height = Application.Current.MainWindow.Height;
            }
        }

        private void DialogName_OKBtnClick(object sender, EventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it, and ShowDialog
            // returns this value.
            this.DialogResult = true;
        }

        private void DialogName_CancelBtnClick(object sender, EventArgs e)
        {
            this.DialogResult = false;
        }

        public static bool? ShowCommonDialog(string title, string content, string okText, string cancelText ,Visibility cancelVisibility,Window owner)
        {
            var dialog = new CommonDialogWithTitleWindow();
            dialog.DialogName.TitleText = title;
            dialog.DialogName.ContentText = content;
            dialog.DialogName.OKBtnText = okText;
            dialog.DialogName.CancelBtnText = cancelText;
            dialog.DialogName.CancelBtnVisibility = cancelVisibility;
            // Owner must be set before ShowDialog so the dialog stays tied to the owning window.
            dialog.Owner = owner;
            return (dialog.ShowDialog());
        }
    }
}
