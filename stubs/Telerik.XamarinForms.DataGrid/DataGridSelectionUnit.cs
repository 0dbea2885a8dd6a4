// Stands in for Telerik's DataGridSelectionUnit (Telerik.XamarinForms.DataGrid): whether a tap selects a row or a cell.
namespace Telerik.XamarinForms.DataGrid
{
    public enum DataGridSelectionUnit
    {
        Row,
        Cell,
    }
}
