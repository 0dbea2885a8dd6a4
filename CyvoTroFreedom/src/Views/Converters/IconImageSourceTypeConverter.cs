using System;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Converters
{
    /// <summary>
    /// Lets markup give an ImageSource as a string: an absolute http(s) address or an image file name.
    /// </summary>
    public class IconImageSourceTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFromInvariantString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http")
                ? ImageSource.FromUri(uri)
                : ImageSource.FromFile(value);
        }
    }
}
