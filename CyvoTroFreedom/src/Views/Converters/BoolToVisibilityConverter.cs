using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Converters
{
    /// <summary>
    /// Gives IsVisible from a bool: visible only for true.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b;
        }
    }
}
