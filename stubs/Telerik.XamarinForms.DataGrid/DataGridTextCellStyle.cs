// Stands in for Telerik's DataGridTextCellStyle (Telerik.XamarinForms.DataGrid): how a text cell's text looks.
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataGrid
{
    public class DataGridTextCellStyle : DataGridStyle
    {
        public double FontSize { get; set; }

        public Color TextColor { get; set; } = Color.Default;

        public Thickness TextMargin { get; set; }
    }
}
