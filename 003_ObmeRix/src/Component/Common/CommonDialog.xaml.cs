/*
 * Provides a reusable message panel whose text, two button captions and cancel visibility are
 * dependency properties, so they can be set from code or bound in markup. Presses are reported
 * through two plain events. Each button handler raises its matching event with this control as
 * sender. The control neither closes anything nor keeps a result; that is left to whoever
 * subscribes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObmeRix.Component.Common
{
    /// <summary>
    /// CommonDialog.xaml 的互動邏輯
    /// </summary>
    public partial class CommonDialog : UserControl
    {
        /// <summary>
        /// The registered name must match the wrapper property, because bindings and markup read
        /// and write through GetValue and SetValue directly and never call the wrapper.
        /// </summary>
        public static readonly DependencyProperty ContentTextProperty = DependencyProperty.Register(
            "ContentText", typeof(string), typeof(CommonDialog), new PropertyMetadata(""));
        public string ContentText
        {
            get { return (string)GetValue(ContentTextProperty); }
            set { SetValue(ContentTextProperty, value); }
        }

        public static readonly DependencyProperty OKBtnTextProperty = DependencyProperty.Register(
            "OKBtnText", typeof(string), typeof(CommonDialog), new PropertyMetadata("OK"));
        public string OKBtnText
        {
            get { return (string)GetValue(OKBtnTextProperty); }
            set { SetValue(OKBtnTextProperty, value); }
        }

        public static readonly DependencyProperty CancelBtnTextProperty = DependencyProperty.Register(
            "CancelBtnText", typeof(string), typeof(CommonDialog), new PropertyMetadata("Cancel"));
        public string CancelBtnText
        {
            get { return (string)GetValue(CancelBtnTextProperty); }
            set { SetValue(CancelBtnTextProperty, value); }
        }

        /// <summary>
        /// Defaults to Collapsed, which also gives up layout space; a caller must set Visible
        /// explicitly for the value to show anything.
        /// </summary>
        public static readonly DependencyProperty CancelBtnVisibilityProperty = DependencyProperty.Register(
            "CancelBtnVisibility", typeof(Visibility), typeof(CommonDialog), new PropertyMetadata(Visibility.Collapsed));
        public Visibility CancelBtnVisibility
        {
            get { return (Visibility)GetValue(CancelBtnVisibilityProperty); }
            set { SetValue(CancelBtnVisibilityProperty, value); }
        }

        public event EventHandler OKBtnClick;//OK
        public event EventHandler CancelBtnClick;//Cancel

        public CommonDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With no subscriber the press is ignored. Listeners get this control as sender and
        /// EventArgs.Empty, so the event arguments cannot tell presses apart.
        /// </summary>
        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            if (OKBtnClick != null)
            {
                OKBtnClick(this, EventArgs.Empty);
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (CancelBtnClick != null)
            {
                CancelBtnClick(this, EventArgs.Empty);
            }
        }
    }
}
