// Stands in for Telerik's DataGridTemplateColumn (Telerik.XamarinForms.DataGrid): a column whose cells are built from a template bound to the row.
using Telerik.XamarinForms.Common.Data;
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataGrid
{
    /// <summary>A column whose cell content is <see cref="CellContentTemplate"/> with the row as binding context.</summary>
    public class DataGridTemplateColumn : DataGridColumn
    {
        public DataTemplate CellContentTemplate { get; set; }

        /// <summary>How the column sorts, given in XAML.</summary>
        public SortDescriptorBase SortDescriptor { get; set; }

        /// <summary>How the column groups, given in XAML.</summary>
        public GroupDescriptorBase GroupDescriptor { get; set; }

        protected internal override SortDescriptorBase CreateSortDescriptor()
        {
            return SortDescriptor;
        }
    }
}
