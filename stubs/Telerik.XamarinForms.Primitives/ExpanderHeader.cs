// Stands in for Telerik's ExpanderHeader (Telerik.XamarinForms.Primitives): the header view of a RadExpander.
using Xamarin.Forms;

namespace Telerik.XamarinForms.Primitives
{
    public class ExpanderHeader : ContentView
    {
        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(ExpanderHeader), Color.Default);

        public static readonly BindableProperty IndicatorColorProperty =
            BindableProperty.Create(nameof(IndicatorColor), typeof(Color), typeof(ExpanderHeader), Color.Default);

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        public Color IndicatorColor
        {
            get { return (Color)GetValue(IndicatorColorProperty); }
            set { SetValue(IndicatorColorProperty, value); }
        }
    }
}
