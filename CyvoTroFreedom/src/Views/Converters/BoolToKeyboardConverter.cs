/*
 * Binding converter that picks the numeric keyboard for a boxed true and the default keyboard for
 * false, null or any non-bool value. ConvertBack compares by reference, so it gives true only for
 * the Numeric keyboard object.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Converters
{
    /// <summary>
    /// Numeric keyboard for true, the default keyboard otherwise.
    /// </summary>
    public class BoolToKeyboardConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? Keyboard.Numeric : Keyboard.Default;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == Keyboard.Numeric;
        }
    }
}
