// Stands in for Telerik's DataGridColumnHeaderStyle (Telerik.XamarinForms.DataGrid): how a column header looks.
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataGrid
{
    public class DataGridColumnHeaderStyle : DataGridStyle
    {
        public Color BackgroundColor { get; set; } = Color.Default;

        public Color BorderColor { get; set; } = Color.Default;

        public Thickness BorderThickness { get; set; }

        public Thickness OptionsButtonMargin { get; set; }

        public Color TextColor { get; set; } = Color.Default;

        public FontAttributes TextFontAttributes { get; set; }

        public double TextFontSize { get; set; }
    }
}
