using System;

namespace Cyvotro.Common.Extensions.Object
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Gives <see cref="DBNull.Value"/> for null, else the value itself.
        /// </summary>
        public static object AsDbNull(this object value)
        {
            return value ?? DBNull.Value;
        }

        /// <summary>
        /// Gives <see cref="DBNull.Value"/> for null, and also for the type's default value (such as
        /// <see cref="Guid.Empty"/>) when <paramref name="defaultAsNull"/> is set; else the value itself.
        /// </summary>
        public static object AsDbNull<T>(this T? value, bool defaultAsNull) where T : struct
        {
            return value == null || (defaultAsNull && value.Value.Equals(default(T))) ? DBNull.Value : value.Value;
        }

        /// <summary>
        /// Gives what <c>default(T)</c> gives for the type: null for reference types.
        /// </summary>
        public static object GetDefaultValue(this Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
