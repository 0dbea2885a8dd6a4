// Stands in for Telerik's DataGridDateColumn (Telerik.XamarinForms.DataGrid): a typed column showing a date property.
namespace Telerik.XamarinForms.DataGrid
{
    public class DataGridDateColumn : DataGridTypedColumn
    {
    }
}
