// Stands in for Telerik's ListViewGridLayout (Telerik.XamarinForms.DataControls.ListView): items in SpanCount columns.
namespace Telerik.XamarinForms.DataControls.ListView
{
    public class ListViewGridLayout : ListViewLayoutBase
    {
        /// <summary>Number of columns.</summary>
        public int SpanCount { get; set; } = 1;

        /// <summary>Space between columns.</summary>
        public double HorizontalItemSpacing { get; set; }
    }
}
