/*
 * Draws one grid cell that shows a single corner marker chosen by its column and row. The
 * visibility of that corner can be switched later through ChangeCornerVisibility.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeRix.Manager;

namespace ObmeRix.Component
{
    /// <summary>
    /// BasicGrid.xaml 的互動邏輯
    /// </summary>
    public partial class BasicGrid : UserControl
    {
        int column;
        int row;
        public BasicGrid(int col, int row)
        {
            InitializeComponent();
            column = col;
            this.row = row;
            ChangeCornerVisibility(Visibility.Visible);
        }
        public void ChangeCornerVisibility(Visibility visibility)
        {
            // Exactly one of the four tests holds for any cell, so only one corner takes the given
            // visibility and the rest collapse. For example, column 4 and row 5 selects
            // LeftBottom.
            LeftTop.Visibility = ((column % 4 == 0) && (row % 4 == 0)) ? visibility : Visibility.Collapsed;
            RightTop.Visibility = ((column % 4 != 0) && (row % 4 == 0)) ? visibility : Visibility.Collapsed;
            LeftBottom.Visibility = ((column % 4 == 0) && (row % 4 != 0)) ? visibility : Visibility.Collapsed;
            RightBottom.Visibility = ((column % 4 != 0) && (row % 4 != 0)) ? visibility : Visibility.Collapsed;
        }

    }
}
