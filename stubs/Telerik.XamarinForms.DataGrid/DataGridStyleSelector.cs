// Stands in for Telerik's DataGridStyleSelector (Telerik.XamarinForms.DataGrid): picks a style per cell.
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataGrid
{
    /// <summary>Picks the style of each cell; the base picks none.</summary>
    public class DataGridStyleSelector
    {
        /// <param name="item">The cell, as a <see cref="DataGridCellInfo"/>.</param>
        /// <param name="container">The view that shows the cell.</param>
        public virtual DataGridStyle SelectStyle(object item, BindableObject container)
        {
            return null;
        }
    }
}
