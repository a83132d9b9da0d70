/*
 * Lets a user pick a component type from a context menu that opens on a left click. A left press
 * sets isLButtonDown, and the following release opens the menu only if the flag is set, so a
 * release whose press began elsewhere does not open it. Choosing an item raises the matching Add
 * event, hides this control and clears the flag. Closing the menu also clears it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObmeRix.Component
{
    /// <summary>
    /// HoverGrid.xaml 的互動邏輯
    /// </summary>
    public partial class HoverGrid : UserControl
    {
        public event EventHandler AddDialEventHandler;
        public event EventHandler AddSliderEventHandler;
        public event EventHandler AddHorizontalSliderEventHandler;
        public event EventHandler AddButtonEventHandler;
        public event EventHandler AddWheelEventHandler;
        public HoverGrid()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Public field; within this class it is set only by a left press on the border and cleared
        /// after a handled choice or when the menu closes.
        /// </summary>
        public bool isLButtonDown = false;

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isLButtonDown = true;
        }

        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isLButtonDown)
            {
                // Positions the menu relative to this control; setting IsOpen then shows it.
                addContextMenu.PlacementTarget = this;
                addContextMenu.IsOpen = true;
            }
        }

        private void DialCommand_Executed(object sender, RoutedEventArgs e)
        {
            // Without a subscriber the choice is ignored: the control stays visible, and the flag
            // clears only when the menu closes. Hidden, unlike Collapsed, keeps the control's
            // layout space.
            if (AddDialEventHandler != null)
            {
                AddDialEventHandler(this, EventArgs.Empty);
                this.Visibility = Visibility.Hidden;
                isLButtonDown = false;
            }
        }

        private void SliderCommand_Executed(object sender, RoutedEventArgs e)
        {
            if (AddSliderEventHandler != null)
            {
                AddSliderEventHandler(this, EventArgs.Empty);
                this.Visibility = Visibility.Hidden;
                isLButtonDown = false;
            }
        }

        private void HorizontalSliderCommand_Executed(object sender, RoutedEventArgs e)
        {
            if (AddHorizontalSliderEventHandler != null)
            {
                AddHorizontalSliderEventHandler(this, EventArgs.Empty);
                this.Visibility = Visibility.Hidden;
                isLButtonDown = false;
            }
        }

        private void ButtonCommand_Executed(object sender, RoutedEventArgs e)
        {
            if (AddButtonEventHandler != null)
            {
                AddButtonEventHandler(this, EventArgs.Empty);
                this.Visibility = Visibility.Hidden;
                isLButtonDown = false;
            }
        }

        private void WheelCommand_Executed(object sender, RoutedEventArgs e)
        {
            if (AddWheelEventHandler != null)
            {
                AddWheelEventHandler(this, EventArgs.Empty);
                this.Visibility = Visibility.Hidden;
                isLButtonDown = false;
            }
        }

        private void OnContextMenuClosed(object sender, RoutedEventArgs e)
        {
            isLButtonDown = false;
        }
    }
}
