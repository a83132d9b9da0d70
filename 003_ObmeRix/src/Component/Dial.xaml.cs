/*
 * A display control whose code only registers a bindable string, DisplayText, as a dependency
 * property and loads its markup in the constructor.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ObmeRix.Component
{
    /// <summary>
    /// Dial.xaml 的互動邏輯
    /// </summary>
    public partial class Dial : UserControl
    {
        /// <summary>
        /// Registered under the same name as the wrapper below, which bindings rely on.
        /// </summary>
        public static readonly DependencyProperty DisplayTextProperty =
            DependencyProperty.Register(
            "DisplayText", typeof(string), typeof(Dial), new PropertyMetadata(""));

        public string DisplayText
        {
            get { return (string)GetValue(DisplayTextProperty); }
            set { SetValue(DisplayTextProperty, value); }
        }
        public Dial()
        {
            InitializeComponent();
        }
    }
}
