// Part of the Telerik.XamarinForms.Primitives stand-in: lets a control's views that are not its visual children inherit its binding context.
using Xamarin.Forms;

namespace Telerik.XamarinForms.Primitives
{
    internal static class LogicalChild
    {
        /// <summary>Makes <paramref name="owner"/> the parent of <paramref name="child"/>, so it inherits the owner's binding context and resources.</summary>
        public static void Adopt(Element owner, Element child)
        {
            if (child != null)
            {
                child.Parent = owner;
                BindableObject.SetInheritedBindingContext(child, owner.BindingContext);
            }
        }
    }
}
