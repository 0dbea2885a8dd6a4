// Stands in for Telerik's DataGridNumericalColumn (Telerik.XamarinForms.DataGrid): a typed column showing a number property.
namespace Telerik.XamarinForms.DataGrid
{
    public class DataGridNumericalColumn : DataGridTypedColumn
    {
    }
}
