/*
 * Turns a bound numeric size into a quarter of itself for layout grid heights, and acts as its own
 * markup extension so XAML can use it inline through one shared instance.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace ObmeRix.Converter
{
    public class LayoutGridHeightConverter : MarkupExtension, IValueConverter
    {
        private static LayoutGridHeightConverter _instance;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Expects a boxed double; for example 400.0 becomes 100.0.
            return ((double)value) / 4.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new LayoutGridHeightConverter());
        }
    }
}
