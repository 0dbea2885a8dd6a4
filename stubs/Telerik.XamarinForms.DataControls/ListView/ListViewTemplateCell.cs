// Stands in for Telerik's ListViewTemplateCell (Telerik.XamarinForms.DataControls.ListView): a list cell holding one view.
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataControls.ListView
{
    /// <summary>A RadListView cell whose content is <c>View</c>, bound to the item.</summary>
    public class ListViewTemplateCell : ViewCell
    {
    }
}
