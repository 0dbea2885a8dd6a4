using System.Globalization;

namespace Cyvotro.Common.Extensions.DateTime
{
    public static class DateTimeExtensions
    {
        /// <summary>The date and time as text, "yyyy-MM-dd HH:mm:ss" (invariant).</summary>
        public static string ToDateTimeString(this System.DateTime value)
        {
            return value.ToString(DateUtil.DateTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>The date as text, "yyyy-MM-dd" (invariant).</summary>
        public static string ToDateString(this System.DateTime value)
        {
            return value.ToString(DateUtil.DateFormat, CultureInfo.InvariantCulture);
        }
    }
}
