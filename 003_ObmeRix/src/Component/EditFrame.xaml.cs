/*
 * Raises DeleteButtonClicked, with this control as sender, when the close element gets a mouse
 * press; with no subscriber the press does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObmeRix.Component
{
    /// <summary>
    /// EditFrame.xaml 的互動邏輯
    /// </summary>
    public partial class EditFrame : UserControl
    {
        public event EventHandler DeleteButtonClicked;

        public EditFrame()
        {
            InitializeComponent();
        }

        private void Close_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (DeleteButtonClicked != null)
            {
                DeleteButtonClicked(this, EventArgs.Empty);
            }
        }
    }
}
