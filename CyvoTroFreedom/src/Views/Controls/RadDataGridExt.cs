/*
 * Makes the grid's header style and cell content style act as defaults for its columns. Columns
 * get the grid style only where they have none, and lose it on removal only if they still hold the
 * grid's own instance. Changing either grid property first clears columns that hold the old style,
 * then fills every unset column, so a column's own style is kept. Cell content style reaches only
 * typed columns.
 */
using System.Linq;
using Telerik.XamarinForms.DataGrid;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Controls
{
	class RadDataGridExt : RadDataGrid
	{
		public RadDataGridExt()
		{
			// Subscribing here routes every column added after construction through the
			// default-style handler.
			Columns.CollectionChanged += ColumnsOnCollectionChanged;
		}

		private void ColumnsOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Removed columns are cleared only when they hold the same instance as the grid, so a
			// column-specific style stays on the column.
			if (e.OldItems != null)
			{
				foreach (var item in e.OldItems.OfType<DataGridColumn>())
				{
					if (item.HeaderStyle == HeaderStyle)
					{
						item.HeaderStyle = null;
					}

					if (item is DataGridTypedColumn typedColumn && typedColumn.CellContentStyle == CellContentStyle)
					{
						typedColumn.CellContentStyle = null;
					}
				}
			}

			if (e.NewItems != null)
			{
				foreach (var item in e.NewItems.OfType<DataGridColumn>())
				{
					// Only unset columns inherit, so a column that already has a style keeps it.
					if (HeaderStyle != null && item.HeaderStyle == null)
					{
						item.HeaderStyle = HeaderStyle;
					}

					if (CellContentStyle != null && item is DataGridTypedColumn typedColumn && typedColumn.CellContentStyle == null)
					{
						typedColumn.CellContentStyle = CellContentStyle;
					}
				}
			}
		}

		public static readonly BindableProperty HeaderStyleProperty = BindableProperty.Create(nameof(HeaderStyle), typeof(DataGridColumnHeaderStyle), typeof(RadDataGridExt), null, BindingMode.TwoWay, null, OnHeaderStyleChanged);

		public DataGridColumnHeaderStyle HeaderStyle
		{
			get { return (DataGridColumnHeaderStyle)GetValue(HeaderStyleProperty); }
			set { SetValue(HeaderStyleProperty, value); }
		}

		private static void OnHeaderStyleChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var radDataGrid = (RadDataGridExt)bindable;

			// Clearing the old instance before filling lets columns that inherited it take the new
			// one. For example, a column holding A becomes null and then receives B.
			if (oldValue != null)
			{
				foreach (var item in radDataGrid.Columns)
				{
					if (item.HeaderStyle == oldValue)
					{
						item.HeaderStyle = null;
					}
				}
			}

			// A null new value only clears, which leaves the formerly inherited columns unstyled.
			if (newValue != null && newValue is DataGridColumnHeaderStyle headerStyle)
			{
				foreach (var item in radDataGrid.Columns)
				{
					if (item.HeaderStyle == null)
					{
						item.HeaderStyle = headerStyle;
					}
				}
			}
		}

		public static readonly BindableProperty CellContentStyleProperty = BindableProperty.Create(nameof(CellContentStyle), typeof(DataGridStyle), typeof(RadDataGridExt), null, BindingMode.TwoWay, null, OnCellContentStyleChanged);

		public DataGridStyle CellContentStyle
		{
			get { return (DataGridStyle)GetValue(CellContentStyleProperty); }
			set { SetValue(CellContentStyleProperty, value); }
		}

		private static void OnCellContentStyleChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var radDataGrid = (RadDataGridExt)bindable;

			if (oldValue != null)
			{
				// Only typed columns have a cell content style, so other column kinds are skipped.
				foreach (var item in radDataGrid.Columns.OfType<DataGridTypedColumn>())
				{
					if (item.CellContentStyle == oldValue)
					{
						item.CellContentStyle = null;
					}
				}
			}

			if (newValue != null && newValue is DataGridStyle cellStyle)
			{
				foreach (var item in radDataGrid.Columns.OfType<DataGridTypedColumn>())
				{
					if (item.CellContentStyle == null)
					{
						item.CellContentStyle = cellStyle;
					}
				}
			}
		}
	}
}
