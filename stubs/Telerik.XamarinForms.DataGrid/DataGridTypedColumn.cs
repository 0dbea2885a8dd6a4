// Stands in for Telerik's DataGridTypedColumn (Telerik.XamarinForms.DataGrid): a column showing one property of each row.
using System.Collections;
using System.Collections.Generic;
using Telerik.XamarinForms.Common.Data;

namespace Telerik.XamarinForms.DataGrid
{
    /// <summary>A column whose cells show the value of <see cref="PropertyName"/> of each row.</summary>
    public abstract class DataGridTypedColumn : DataGridColumn
    {
        /// <summary>Name of the row property (or dictionary key) this column shows.</summary>
        public string PropertyName { get; set; }

        public DataGridStyle CellContentStyle { get; set; }

        /// <summary>The value this column shows for a row: a dictionary entry or a public property.</summary>
        public object GetValue(object item)
        {
            if (item == null || string.IsNullOrEmpty(PropertyName))
            {
                return null;
            }

            if (item is IDictionary<string, object> values)
            {
                return values.TryGetValue(PropertyName, out var value) ? value : null;
            }

            if (item is IDictionary dictionary)
            {
                return dictionary.Contains(PropertyName) ? dictionary[PropertyName] : null;
            }

            return item.GetType().GetProperty(PropertyName)?.GetValue(item);
        }

        protected internal override SortDescriptorBase CreateSortDescriptor()
        {
            return new PropertySortDescriptor { PropertyName = PropertyName };
        }
    }
}
