using System;
using System.Globalization;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// One named value of a component. Value and OriginalValue are kept as text; Type says how
    /// they read as typed values. In the older layout each property is a row of table
    /// ComponentProperty, keyed by PropertyId, with Id the component's id.
    /// </summary>
    public class ComponentProperty
    {
        [PrimaryKey] public Guid PropertyId { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public string OriginalValue { get; set; }
        [Ignore] public string LookupType { get; set; }
        [Ignore] public string LookupLabel { get; set; }
        [Ignore] public bool IsEdited => Value != OriginalValue;

        public object GetValue() => ToTyped(Value, Type);

        public object GetOriginalValue() => ToTyped(OriginalValue, Type);

        /// <summary>
        /// Text as the typed value its column stores: guid, bool, decimal, int and datetime parse
        /// (a blank or unreadable value is null); strings and guid lists stay text.
        /// </summary>
        private static object ToTyped(string text, string type)
        {
            var inv = CultureInfo.InvariantCulture;
            switch (type?.ToLowerInvariant())
            {
                case "guid":
                    return Guid.TryParse(text, out var g) ? g : null;
                case "bool":
                case "boolean":
                    return bool.TryParse(text, out var b) ? b : null;
                case "decimal":
                    return decimal.TryParse(text, NumberStyles.Any, inv, out var d) ? d : null;
                case "int":
                case "integer":
                    return int.TryParse(text, NumberStyles.Integer, inv, out var i) ? i : null;
                case "datetime":
                    return DateTime.TryParse(text, inv, DateTimeStyles.RoundtripKind, out var t) ? t : null;
                default:
                    return text;
            }
        }
    }
}
