// Stands in for Telerik's DataGridColumnSizeMode (Telerik.XamarinForms.DataGrid).
namespace Telerik.XamarinForms.DataGrid
{
    public enum DataGridColumnSizeMode
    {
        Auto,
        Stretch,
    }
}
