// Stands in for Telerik's ListViewLinearLayout (Telerik.XamarinForms.DataControls.ListView): items one under another.
namespace Telerik.XamarinForms.DataControls.ListView
{
    public class ListViewLinearLayout : ListViewLayoutBase
    {
    }
}
