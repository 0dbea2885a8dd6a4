// Stands in for Telerik's RadExpander (Telerik.XamarinForms.Primitives): a header over content; the header inherits the binding context.
using Xamarin.Forms;

namespace Telerik.XamarinForms.Primitives
{
    /// <summary>Shows a header (<see cref="Header"/> or <see cref="HeaderText"/>) over its Content.</summary>
    public class RadExpander : ContentView
    {
        /// <summary>
        /// Content is always shown here. There is no IsExpanded and tapping the header does
        /// nothing, unlike Telerik's RadExpander, which expands and collapses its content when the
        /// header is tapped.
        /// </summary>
        public static readonly BindableProperty HeaderProperty =
            BindableProperty.Create(nameof(Header), typeof(ExpanderHeader), typeof(RadExpander),
                propertyChanged: (b, o, n) => LogicalChild.Adopt((RadExpander)b, (ExpanderHeader)n));

        public static readonly BindableProperty HeaderTextProperty =
            BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(RadExpander));

        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(RadExpander), Color.Default);

        public static readonly BindableProperty BorderThicknessProperty =
            BindableProperty.Create(nameof(BorderThickness), typeof(Thickness), typeof(RadExpander), default(Thickness));

        public ExpanderHeader Header
        {
            get { return (ExpanderHeader)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public string HeaderText
        {
            get { return (string)GetValue(HeaderTextProperty); }
            set { SetValue(HeaderTextProperty, value); }
        }

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        public Thickness BorderThickness
        {
            get { return (Thickness)GetValue(BorderThicknessProperty); }
            set { SetValue(BorderThicknessProperty, value); }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (Header != null)
            {
                SetInheritedBindingContext(Header, BindingContext);
            }
        }
    }
}
