/*
 * Extension methods that read one column of a data record by ordinal. Each checks IsDBNull first,
 * so a database NULL comes back as null, false or zero instead of DBNull or an exception. Both
 * boolean readers go through one shared helper that accepts numbers as well as text.
 */
using System;
using System.Data;

namespace Cyvotro.Common.Extensions.Data
{
    /// <summary>
    /// Reads a column by ordinal, giving the type's default (or null) where the column is NULL.
    /// </summary>
    public static class DataRecordExtensions
    {
        public static object GetValueOrDefault(this IDataRecord record, int ordinal)
        {
            // Returns null rather than DBNull.Value, so callers can test the result with a plain
            // null check.
            return record.IsDBNull(ordinal) ? null : record.GetValue(ordinal);
        }

        public static string GetStringOrDefault(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? null : record.GetString(ordinal);
        }

        public static string GetNullableString(this IDataRecord record, int ordinal)
        {
            // Gives the same result as GetStringOrDefault; both names return null for a NULL
            // column.
            return record.GetStringOrDefault(ordinal);
        }

        public static byte[] GetByteArrayOrDefault(this IDataRecord record, int ordinal)
        {
            // A non-NULL value that is not a byte array throws InvalidCastException here.
            return record.IsDBNull(ordinal) ? null : (byte[])record.GetValue(ordinal);
        }

        public static bool GetBooleanOrDefault(this IDataRecord record, int ordinal)
        {
            // NULL reads as false, so a NULL and a stored false cannot be told apart;
            // GetNullableBoolean keeps them apart.
            return !record.IsDBNull(ordinal) && ReadBoolean(record, ordinal);
        }

        public static int GetInt32OrDefault(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? 0 : record.GetInt32(ordinal);
        }

        public static long GetInt64OrDefault(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? 0L : record.GetInt64(ordinal);
        }

        public static double GetDoubleOrDefault(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? 0D : record.GetDouble(ordinal);
        }

        public static decimal GetDecimalOrDefault(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? 0M : record.GetDecimal(ordinal);
        }

        public static Guid GetGuidOrDefault(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? Guid.Empty : record.GetGuid(ordinal);
        }

        public static bool? GetNullableBoolean(this IDataRecord record, int ordinal)
        {
            // NULL gives null, and any other value goes through ReadBoolean, so text such as
            // "true" or "1" is accepted.
            return record.IsDBNull(ordinal) ? null : ReadBoolean(record, ordinal);
        }

        public static System.DateTime? GetNullableDateTime(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? null : record.GetDateTime(ordinal);
        }

        public static decimal? GetNullableDecimal(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? null : record.GetDecimal(ordinal);
        }

        public static double? GetNullableDouble(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? null : record.GetDouble(ordinal);
        }

        public static float? GetNullableFloat(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? null : record.GetFloat(ordinal);
        }

        public static Guid? GetNullableGuid(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? null : record.GetGuid(ordinal);
        }

        public static int? GetNullableInt32(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? null : record.GetInt32(ordinal);
        }

        /// <summary>
        /// Reads a boolean stored as a number or as text ("True"/"False", "1"/"0"), as SQL that
        /// computes a flag with CASE may give it.
        /// </summary>
        private static bool ReadBoolean(IDataRecord record, int ordinal)
        {
            var value = record.GetValue(ordinal);
            // bool.TryParse takes "True" or "false" in any case. Other text counts as true only
            // when it trims to "1", so " 1 " gives true while "0" or "yes" give false. Non-text
            // values go to Convert.ToBoolean, where any nonzero number, such as 2, is true.
            return value is string text ? (bool.TryParse(text, out var flag) ? flag : text.Trim() == "1") : Convert.ToBoolean(value);
        }
    }
}
