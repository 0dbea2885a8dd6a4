/*
 * Maps SQLite column types to CLR types and turns values into SQL literal text for statements
 * built as strings. The nullable overloads write the keyword NULL when no value is present.
 */
using System;
using System.Globalization;
using SQLite;

namespace CyvoTro.Freedom.Data.SQLight
{
    public static class SQLightExtensions
    {
        /// <summary>
        /// Integer maps to int, Float maps to float, and a Null column maps to DBNull.
        /// </summary>
        public static Type AsType(this SQLite3.ColType typeEnum)
        {
            switch (typeEnum)
            {
                case SQLite3.ColType.Integer:
                    return typeof(int);
                case SQLite3.ColType.Float:
                    return typeof(float);
                case SQLite3.ColType.Text:
                    return typeof(string);
                case SQLite3.ColType.Blob:
                    return typeof(byte[]);
                case SQLite3.ColType.Null:
                    return typeof(DBNull);
                default:
                    throw new ArgumentOutOfRangeException(nameof(typeEnum), typeEnum, null);
            }
        }

        public static string ToSqlFormatString(this Int32 value)
        {
            return value.ToString();
        }

        public static string ToSqlFormatString(this Guid value)
        {
            // The Guid's default text form is written as a single-quoted literal.
            return $"'{value}'";
        }
        public static string ToSqlFormatString(this Guid? value)
        {
            return value.HasValue ? $"'{value}'" : "NULL";
        }

        public static string ToSqlFormatString(this bool value)
        {
            return value ? "1" : "0";
        }
        public static string ToSqlFormatString(this bool? value)
        {
            // The nested conditional gives NULL for null, 1 for true and 0 for false, which
            // matches the non-nullable overload.
            return value.HasValue ? value.Value ? "1" : "0" : "NULL";
        }
        public static string ToSqlFormatString(this double? value)
        {
            // ToString uses the invariant culture, so the decimal separator is always a point.
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "NULL";
        }

        public static string ToSqlFormatString(this float? value)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "NULL";
        }

        public static string ToSqlFormatString(this string value)
        {
            // Single quotes are doubled before the value is wrapped, so it's becomes 'it''s' and
            // stays one literal, while null becomes NULL.
            return value == null ? "NULL" : $"'{value.Replace("'", "''")}'";
        }

        /// <summary>
        /// The output uses a 24-hour clock, millisecond precision and no time-zone suffix, so the
        /// Kind of the DateTime is not recorded.
        /// </summary>
        public static string ToSqlFormatString(this DateTime? value)
        {
            // The ISO text that a connection storing dates as text (not ticks) writes.
            return value.HasValue ? $"'{value.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff", CultureInfo.InvariantCulture)}'" : "NULL";
        }
    }
}
