using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Converters
{
    /// <summary>
    /// Shows a ppm reading with one decimal; no reading (NaN or not a number) shows nothing.
    /// </summary>
    public class PpmConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value is string)
            {
                return string.Empty;
            }

            var ppm = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return double.IsNaN(ppm) ? string.Empty : ppm.ToString("0.0", culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
