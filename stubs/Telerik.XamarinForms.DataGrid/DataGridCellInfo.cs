// Stands in for Telerik's DataGridCellInfo (Telerik.XamarinForms.DataGrid): one cell, as its row item and column.
namespace Telerik.XamarinForms.DataGrid
{
    /// <summary>One cell of a grid: the row's item and the column.</summary>
    public class DataGridCellInfo
    {
        public DataGridCellInfo(object item, DataGridColumn column)
        {
            Item = item;
            Column = column;
        }

        public object Item { get; }

        public DataGridColumn Column { get; }
    }
}
