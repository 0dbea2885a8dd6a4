/*
 * Shared date text formats and a static way to format a date and time, for code that wants a plain
 * method call instead of the extension method.
 */
namespace Cyvotro.Common.Extensions.DateTime
{
    public static class DateUtil
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        public const string DateFormat = "yyyy-MM-dd";

        /// <summary>Same text as <see cref="DateTimeExtensions.ToDateTimeString"/>.</summary>
        public static string ToDateTimeString(System.DateTime value)
        {
            return value.ToDateTimeString();
        }
    }
}
