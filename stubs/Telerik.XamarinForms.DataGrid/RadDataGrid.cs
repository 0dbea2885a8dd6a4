// Stands in for Telerik's RadDataGrid (Telerik.XamarinForms.DataGrid): a plain view whose rows are its ItemsSource read through its Columns; selection is kept as state.
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataGrid
{
    /// <summary>
    /// A grid of rows (the items of <see cref="ItemsSource"/>) and columns (<see cref="Columns"/>).
    /// It draws nothing; a host shows it by reading each row through each visible column.
    /// </summary>
    public class RadDataGrid : View
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(RadDataGrid));

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(RadDataGrid), null, BindingMode.TwoWay,
                propertyChanged: OnSelectedItemChanged);

        public static readonly BindableProperty AutoGenerateColumnsProperty =
            BindableProperty.Create(nameof(AutoGenerateColumns), typeof(bool), typeof(RadDataGrid), true);

        public static readonly BindableProperty SelectionModeProperty =
            BindableProperty.Create(nameof(SelectionMode), typeof(DataGridSelectionMode), typeof(RadDataGrid), DataGridSelectionMode.Single);

        public static readonly BindableProperty SelectionUnitProperty =
            BindableProperty.Create(nameof(SelectionUnit), typeof(DataGridSelectionUnit), typeof(RadDataGrid), DataGridSelectionUnit.Row);

        /// <summary>The rows: an enumerable of objects or dictionaries.</summary>
        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>The selected row, or with cell selection the selected <see cref="DataGridCellInfo"/>.</summary>
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public bool AutoGenerateColumns
        {
            get { return (bool)GetValue(AutoGenerateColumnsProperty); }
            set { SetValue(AutoGenerateColumnsProperty, value); }
        }

        public DataGridSelectionMode SelectionMode
        {
            get { return (DataGridSelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        public DataGridSelectionUnit SelectionUnit
        {
            get { return (DataGridSelectionUnit)GetValue(SelectionUnitProperty); }
            set { SetValue(SelectionUnitProperty, value); }
        }

        /// <summary>The columns, in display order.</summary>
        public ObservableCollection<DataGridColumn> Columns { get; } = new ObservableCollection<DataGridColumn>();

        /// <summary>Raised when the selection changes, from code or from a tap.</summary>
        public event EventHandler<DataGridSelectionChangedEventArgs> SelectionChanged;

        /// <summary>Raised when a cell is tapped, after the selection has followed the tap.</summary>
        public event EventHandler<DataGridCellInfo> CellTap;

        /// <summary>
        /// What a user's tap on a cell does: selects its row (or the cell, with cell selection)
        /// unless selection is off, then raises <see cref="CellTap"/>.
        /// </summary>
        public void TapCell(object item, DataGridColumn column)
        {
            var cell = new DataGridCellInfo(item, column);
            if (SelectionMode != DataGridSelectionMode.None)
            {
                SelectedItem = SelectionUnit == DataGridSelectionUnit.Cell ? cell : item;
            }

            CellTap?.Invoke(this, cell);
        }

        private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var grid = (RadDataGrid)bindable;
            grid.SelectionChanged?.Invoke(grid, new DataGridSelectionChangedEventArgs(
                newValue == null ? Array.Empty<object>() : new[] { newValue },
                oldValue == null ? Array.Empty<object>() : new[] { oldValue }));
        }
    }
}
