using System.Windows;
using System.Windows.Controls;

namespace ObmeRix.Component
{
    public class SelectStatusComboBox : ComboBox
    {
        public void ChangeToSelectedStatus()
        {
            Style style = FindResource("StyleSelectedFunctionComboBox") as Style;
            Style = style;
        }
        public void ChangeToUnselectedStatus()
        {
            Style style = FindResource("StyleFunctionComboBox") as Style;
            Style = style;
        }
    }
}
