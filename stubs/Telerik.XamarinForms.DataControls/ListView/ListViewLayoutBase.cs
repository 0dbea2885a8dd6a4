// Stands in for Telerik's ListViewLayoutBase (Telerik.XamarinForms.DataControls.ListView): the base of a RadListView's item layout.
namespace Telerik.XamarinForms.DataControls.ListView
{
    public abstract class ListViewLayoutBase
    {
        /// <summary>Space between rows of items.</summary>
        public double VerticalItemSpacing { get; set; }
    }
}
