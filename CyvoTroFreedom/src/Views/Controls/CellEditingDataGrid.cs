using System.Windows.Input;
using Telerik.XamarinForms.DataGrid;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Controls
{
    /// <summary>
    /// A grid whose cells are edited by the view model: tapping a cell selects its row, then runs
    /// EditCellCommand with that cell's DataGridCellInfo.
    /// </summary>
    internal class CellEditingDataGrid : RadDataGridExt
    {
        public static readonly BindableProperty EditCellCommandProperty = BindableProperty.Create(
            nameof(EditCellCommand), typeof(ICommand), typeof(CellEditingDataGrid));

        public CellEditingDataGrid()
        {
            CellTap += OnCellTap;
        }

        public ICommand EditCellCommand
        {
            get => (ICommand)GetValue(EditCellCommandProperty);
            set => SetValue(EditCellCommandProperty, value);
        }

        private void OnCellTap(object sender, DataGridCellInfo cell)
        {
            if (EditCellCommand?.CanExecute(cell) == true)
            {
                EditCellCommand.Execute(cell);
            }
        }
    }
}
