/*
 * Swaps the whole style between two resource keys. FindResource throws if a key cannot be found,
 * and a resource that is not a Style gives null.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObmeRix.Component
{
    public class SelectStatusComboBox : ComboBox
    {
        public void ChangeToSelectedStatus()
        {
            Style = FindResource("StyleSelectedFunctionComboBox") as Style;
        }
        public void ChangeToUnselectedStatus()
        {
            Style = FindResource("StyleFunctionComboBox") as Style;
        }
    }
}
