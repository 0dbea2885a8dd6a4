using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Converters
{
    /// <summary>
    /// Turns an icon's file name (e.g. "house.png") into the image to show; none for null or blank.
    /// </summary>
    public class IconImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string name && !string.IsNullOrWhiteSpace(name) ? ImageSource.FromFile(name) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as FileImageSource)?.File;
        }
    }
}
