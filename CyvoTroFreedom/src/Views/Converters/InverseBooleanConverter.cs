using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Converters
{
    /// <summary>
    /// Turns true into false and false into true, both ways; anything that is not a bool reads as false.
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }
    }
}
