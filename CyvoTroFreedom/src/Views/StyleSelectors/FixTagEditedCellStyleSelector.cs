using CyvoTro.Freedom.ViewModels;
using Telerik.XamarinForms.DataGrid;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.StyleSelectors
{
    /// <summary>
    /// Selects a style based upon whether a cell has edits for this component's row.
    /// </summary>
    internal class FixTagEditedCellStyleSelector : DataGridStyleSelector
    {
        /// <summary>
        /// Both styles are returned as set; if either is left unassigned, the grid receives null
        /// for matching cells.
        /// </summary>
        public DataGridStyle NormalStyle { get; set; }
        public DataGridStyle EditedStyle { get; set; }

        /// <summary>
        /// Selects a style based upon whether a cell has edits for this component's row.
        /// </summary>
        /// <param name="item">The object to style.</param>
        /// <param name="container">The object's container.</param>
        public override DataGridStyle SelectStyle(object item, BindableObject container)
        {
            // only return the edited style for columns that have edits, normal otherwise.
            if (item is DataGridCellInfo cell && cell.Column is DataGridTypedColumn column)
            {
                // The direct cast throws InvalidCastException if a grid using this selector has
                // rows that are not FixTagComponentRowViewModel, so attach it only to fix-tag
                // component grids.
                if (!((FixTagComponentRowViewModel)cell.Item).IsEdited(column.PropertyName))
                {
                    return NormalStyle;
                }

                return EditedStyle;                
            }
            // Template columns and non-cell items have no property name to check, so they fall
            // back to the base style.
            return base.SelectStyle(item, container);
        }
    }
}
