/*
 * Shows a slider component whose picture and label layout depend on its orientation. The text is a
 * bindable dependency property. The orientation is kept in the public sliderType field and applied
 * only when SetSliderType runs; the constructor leaves picture and label as the markup defines
 * them.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeRix.Component
{
    /// <summary>
    /// MacrokeySlider.xaml 的互動邏輯
    /// </summary>
    public partial class MacrokeySlider : UserControl
    {
        public static readonly DependencyProperty DisplayTextProperty =
            DependencyProperty.Register(
            "DisplayText", typeof(string), typeof(MacrokeySlider), new PropertyMetadata(""));

        public string DisplayText
        {
            get { return (string)GetValue(DisplayTextProperty); }
            set { SetValue(DisplayTextProperty, value); }
        }

        public SliderType sliderType;

        public MacrokeySlider()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Images are looked up by resource key, and FindResource throws if a key is missing. A
        /// type other than Horizontal or Vertical is stored but changes nothing on screen.
        /// </summary>
        public void SetSliderType(SliderType type)
        {
            sliderType = type;
            if (type == SliderType.Horizontal)
            {
                componentImg.Source = (ImageSource)this.FindResource("HorizontalSliderImage");
                functionNameText.VerticalAlignment = VerticalAlignment.Bottom;
                functionNameText.Width = 200;
            }
            else if (type == SliderType.Vertical)
            {
                componentImg.Source = (ImageSource)this.FindResource("SliderImage");
                functionNameText.VerticalAlignment = VerticalAlignment.Top;
                functionNameText.Width = 100;
            }
        }
    }
}
