// Stands in for Telerik's PropertySortDescriptor (Telerik.XamarinForms.Common.Data): sorts rows by one property.
using System.Collections;

namespace Telerik.XamarinForms.Common.Data
{
    /// <summary>Sorts rows by the value of one property, optionally with a comparer of its own.</summary>
    public class PropertySortDescriptor : SortDescriptorBase
    {
        /// <summary>Name of the property whose value is compared.</summary>
        public string PropertyName { get; set; }

        /// <summary>Compares two property values; null means the default comparison.</summary>
        public IComparer Comparer { get; set; }
    }
}
