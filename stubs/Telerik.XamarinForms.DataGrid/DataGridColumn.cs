// Stands in for Telerik's DataGridColumn (Telerik.XamarinForms.DataGrid): a grid column's header, visibility and styles.
using Telerik.XamarinForms.Common.Data;

namespace Telerik.XamarinForms.DataGrid
{
    /// <summary>Base of all grid columns.</summary>
    public abstract class DataGridColumn
    {
        /// <summary>The text shown in the column header.</summary>
        public string HeaderText { get; set; }

        public DataGridColumnHeaderStyle HeaderStyle { get; set; }

        public bool IsVisible { get; set; } = true;

        public DataGridColumnSizeMode SizeMode { get; set; }

        /// <summary>Chooses the decoration (border/background) of each cell of this column.</summary>
        public DataGridStyleSelector CellDecorationStyleSelector { get; set; }

        /// <summary>The rule a sort by this column uses; null when the column cannot sort.</summary>
        protected internal virtual SortDescriptorBase CreateSortDescriptor()
        {
            return null;
        }
    }
}
