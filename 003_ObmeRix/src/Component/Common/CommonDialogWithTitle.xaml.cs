/*
 * A WPF user control that shows a titled message with an OK button and an optional Cancel button.
 * Its title, body, button captions and the Cancel button's visibility are dependency properties,
 * so hosts can set them in code or through bindings. The private click handlers re-raise each
 * button press as a plain OKBtnClick or CancelBtnClick event with this control as sender, and the
 * host decides what a click means.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObmeRix.Component.Common
{
    /// <summary>
    /// CommonDialogWithTitle.xaml 的互動邏輯
    /// </summary>
    public partial class CommonDialogWithTitle : UserControl
    {
        public CommonDialogWithTitle()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The registered name must match the wrapper property, because bindings and styles call
        /// GetValue and SetValue directly and skip the wrapper, so any logic added to the wrapper
        /// would not run for them.
        /// </summary>
        public static readonly DependencyProperty TitleTextProperty = DependencyProperty.Register("TitleText", typeof(string), typeof(CommonDialogWithTitle),
            new PropertyMetadata("Dialog Title"));
        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        public static readonly DependencyProperty ContentTextProperty = DependencyProperty.Register("ContentText", typeof(string), typeof(CommonDialogWithTitle), new PropertyMetadata(""));
        public string ContentText
        {
            get { return (string)GetValue(ContentTextProperty); }
            set { SetValue(ContentTextProperty, value); }
        }

        public static readonly DependencyProperty OKBtnTextProperty = DependencyProperty.Register("OKBtnText", typeof(string), typeof(CommonDialogWithTitle), new PropertyMetadata("OK"));
        public string OKBtnText
        {
            get { return (string)GetValue(OKBtnTextProperty); }
            set { SetValue(OKBtnTextProperty, value); }
        }

        public static readonly DependencyProperty CancelBtnTextProperty = DependencyProperty.Register("CancelBtnText", typeof(string), typeof(CommonDialogWithTitle), new PropertyMetadata("Cancel"));
        public string CancelBtnText
        {
            get { return (string)GetValue(CancelBtnTextProperty); }
            set { SetValue(CancelBtnTextProperty, value); }
        }

        /// <summary>
        /// Defaults to Collapsed, so a caller must set Visible to get a two-button dialog.
        /// </summary>
        public static readonly DependencyProperty CancelBtnVisibilityProperty = DependencyProperty.Register("CancelBtnVisibility", typeof(Visibility), typeof(CommonDialogWithTitle),
            new PropertyMetadata(Visibility.Collapsed));
        public Visibility CancelBtnVisibility
        {
            get { return (Visibility)GetValue(CancelBtnVisibilityProperty); }
            set { SetValue(CancelBtnVisibilityProperty, value); }
        }

        public event EventHandler OKBtnClick;
        public event EventHandler CancelBtnClick;

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // The null check avoids a NullReferenceException when nothing has subscribed.
            if (OKBtnClick != null)
            {
                // The sender is the control, not the pressed button, and the arguments are empty,
                // so subscribers tell the buttons apart only by which event they handle.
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
