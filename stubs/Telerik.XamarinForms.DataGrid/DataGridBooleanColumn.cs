// Stands in for Telerik's DataGridBooleanColumn (Telerik.XamarinForms.DataGrid): a typed column showing a true/false property.
namespace Telerik.XamarinForms.DataGrid
{
    public class DataGridBooleanColumn : DataGridTypedColumn
    {
    }
}
