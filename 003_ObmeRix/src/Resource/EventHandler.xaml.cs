/*
 * Code-behind for a resource dictionary whose combo box items show a hover look on mouse wheel,
 * mouse move or keyboard focus. Every trigger routes to one method, which paints the sender's
 * ComboBoxBorder with the hover brush and resets each other item in the same ComboBox to the popup
 * brush, so only one item looks highlighted at a time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeRix.Resource
{
    public partial class EventHandler : ResourceDictionary
    {
        private void OnFunctionComboboxItemMouseWheel(object sender, RoutedEventArgs e)
        {
            ChangeFunctionComboboxItemToHoverStatus(sender);
        }

        private void OnFunctionComboboxItemMouseMove(object sender, RoutedEventArgs e)
        {
            ChangeFunctionComboboxItemToHoverStatus(sender);
        }

        private void OnFunctionComboboxItemKeyboardFocus(object sender, RoutedEventArgs e)
        {
            ChangeFunctionComboboxItemToHoverStatus(sender);
        }

        private void ChangeFunctionComboboxItemToHoverStatus(object sender)
        {
            ComboBoxItem cbi = sender as ComboBoxItem;
            // Expects the sender to be a ComboBoxItem inside a ComboBox, with a template that
            // holds a Border named ComboBoxBorder.
            Border border = cbi.Template.FindName("ComboBoxBorder", cbi) as Border;
            border.Background = Application.Current.FindResource("ComboboxHoverBackgroundBrush") as SolidColorBrush;

            ComboBox comboBox = ItemsControl.ItemsControlFromItemContainer(cbi) as ComboBox;

            int ItemsCount = comboBox.Items.Count;
            for (int i = 0; i < ItemsCount; i++)
            {
                // Relies on a container existing for each index; ContainerFromIndex gives null for
                // items that have not yet been generated.
                ComboBoxItem currentCBI = (ComboBoxItem)comboBox.ItemContainerGenerator.ContainerFromIndex(i);
                if (!currentCBI.Equals(cbi))
                {
                    ChangeFunctionComboboxItemToNormalStatus(currentCBI);
                }
            }

        }

        private void ChangeFunctionComboboxItemToNormalStatus(object sender)
        {
            ComboBoxItem cbi = sender as ComboBoxItem;
            Border border = cbi.Template.FindName("ComboBoxBorder", cbi) as Border;
            border.Background = Application.Current.FindResource("ComboboxPopupBackgroundBrush") as SolidColorBrush;
        }
    }
}
