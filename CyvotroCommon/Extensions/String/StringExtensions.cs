using System.ComponentModel;

namespace Cyvotro.Common.Extensions.String
{
    public static class StringExtensions
    {
        /// <summary>
        /// Converts the text to <typeparamref name="T"/> (invariant culture); throws when it does not convert.
        /// </summary>
        public static T Parse<T>(this string value)
        {
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }
    }
}
