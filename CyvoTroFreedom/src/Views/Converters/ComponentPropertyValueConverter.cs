using System;
using System.Globalization;
using CyvoTro.Freedom.Resources;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Converters
{
    /// <summary>
    /// Shows a component property value or lookup code; an empty value (null, blank or the empty
    /// Guid) shows as AppResources.LTNotSetGT.
    /// </summary>
    public class ComponentPropertyValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value?.ToString();
            if (string.IsNullOrWhiteSpace(text) || text == Guid.Empty.ToString())
            {
                return AppResources.LTNotSetGT;
            }

            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
