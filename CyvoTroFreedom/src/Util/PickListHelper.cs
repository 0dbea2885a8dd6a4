using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Util
{
    public static class PickListHelper
    {
        /// <summary>
        /// The lookup list (LookupItem.Type) that holds a property's choices: its Source, or its
        /// Name when no Source is given.
        /// </summary>
        public static string GetPickListName(ComponentDefinitionProperty property)
        {
            return string.IsNullOrWhiteSpace(property.Source) ? property.Name : property.Source;
        }
    }
}
