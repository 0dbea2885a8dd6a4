/*
 * Describes one property a component definition can carry: its name and type, where values come
 * from, and the label, group and order used to show it.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table ComponentDefinitionProperty.
    /// </summary>
    public class ComponentDefinitionProperty
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Type and Source are plain strings. This class enforces no set of allowed values for
        /// them.
        /// </summary>
        public string Type { get; set; }
        public bool IsRequired { get; set; }
        public string Source { get; set; }
        public string Label { get; set; }
        public string Group { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsFlagProperty { get; set; }
        public bool TechCanAddToPicklist { get; set; }
        public int Rank { get; set; }
    }
}
