// Stands in for Telerik's PropertyGroupDescriptor (Telerik.XamarinForms.Common.Data): groups rows by one property.
namespace Telerik.XamarinForms.Common.Data
{
    /// <summary>Groups rows by the value of one property.</summary>
    public class PropertyGroupDescriptor : GroupDescriptorBase
    {
        /// <summary>Name of the property whose value forms the group key.</summary>
        public string PropertyName { get; set; }
    }
}
