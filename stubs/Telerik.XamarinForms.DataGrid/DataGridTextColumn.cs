// Stands in for Telerik's DataGridTextColumn (Telerik.XamarinForms.DataGrid): a typed column showing a text property.
namespace Telerik.XamarinForms.DataGrid
{
    public class DataGridTextColumn : DataGridTypedColumn
    {
    }
}
