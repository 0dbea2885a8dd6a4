// Stands in for Telerik's GroupDescriptorBase (Telerik.XamarinForms.Common.Data): the base of a grid column's group rule.
namespace Telerik.XamarinForms.Common.Data
{
    /// <summary>Base of the rules by which a grid groups its rows.</summary>
    public abstract class GroupDescriptorBase
    {
    }
}
