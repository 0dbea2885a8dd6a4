/*
 * Binding converter from a bool to a stack orientation. A boxed true gives Vertical, while false,
 * null or any non-bool value gives Horizontal. ConvertBack returns true only for Vertical and
 * false for anything else.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Converters
{
    /// <summary>
    /// Stacks vertically for true, horizontally otherwise.
    /// </summary>
    public class BoolToOrientationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? StackOrientation.Vertical : StackOrientation.Horizontal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is StackOrientation o && o == StackOrientation.Vertical;
        }
    }
}
