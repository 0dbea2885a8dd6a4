// Stands in for Telerik's RadListView (Telerik.XamarinForms.DataControls): Xamarin.Forms' ListView (ItemsSource, ItemTemplate, SelectedItem, SelectionMode) plus a layout definition.
using Telerik.XamarinForms.DataControls.ListView;

namespace Telerik.XamarinForms.DataControls
{
    /// <summary>
    /// A list of items built from <c>ItemTemplate</c> (cells are <see cref="ListViewTemplateCell"/>);
    /// selection, binding and templates are those of Xamarin.Forms' ListView.
    /// </summary>
    public class RadListView : Xamarin.Forms.ListView
    {
        /// <summary>How items are laid out (a linear list or a grid of columns).</summary>
        public ListViewLayoutBase LayoutDefinition { get; set; }
    }
}
