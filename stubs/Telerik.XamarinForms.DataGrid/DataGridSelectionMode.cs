// Stands in for Telerik's DataGridSelectionMode (Telerik.XamarinForms.DataGrid).
namespace Telerik.XamarinForms.DataGrid
{
    public enum DataGridSelectionMode
    {
        None,
        Single,
    }
}
