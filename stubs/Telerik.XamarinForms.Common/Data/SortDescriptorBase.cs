// Stands in for Telerik's SortDescriptorBase (Telerik.XamarinForms.Common.Data): the base of a grid column's sort rule.
namespace Telerik.XamarinForms.Common.Data
{
    /// <summary>Base of the rules by which a grid sorts its rows.</summary>
    public abstract class SortDescriptorBase
    {
    }
}
