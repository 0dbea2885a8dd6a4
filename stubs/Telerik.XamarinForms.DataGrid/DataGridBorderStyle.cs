// Stands in for Telerik's DataGridBorderStyle (Telerik.XamarinForms.DataGrid): a cell decoration (background and border).
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataGrid
{
    public class DataGridBorderStyle : DataGridStyle
    {
        public Color BackgroundColor { get; set; } = Color.Default;

        public Color BorderColor { get; set; } = Color.Default;

        public Thickness BorderThickness { get; set; }
    }
}
