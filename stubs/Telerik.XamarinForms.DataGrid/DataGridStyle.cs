// Stands in for Telerik's DataGridStyle (Telerik.XamarinForms.DataGrid): the base of grid cell and header styles.
namespace Telerik.XamarinForms.DataGrid
{
    /// <summary>Base of the styles a grid applies to its cells.</summary>
    public abstract class DataGridStyle
    {
    }
}
