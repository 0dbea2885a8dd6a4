// Stands in for Telerik's RadBorder (Telerik.XamarinForms.Primitives): a content view with a border.
using Xamarin.Forms;

namespace Telerik.XamarinForms.Primitives
{
    /// <summary>Holds one view (Content) inside a border; padding and background are ContentView's.</summary>
    public class RadBorder : ContentView
    {
        /// <summary>
        /// BorderColor, BorderThickness and CornerRadius are only stored: the stub draws no border
        /// or rounding, unlike Telerik's RadBorder, which renders them.
        /// </summary>
        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(RadBorder), Color.Default);

        public static readonly BindableProperty BorderThicknessProperty =
            BindableProperty.Create(nameof(BorderThickness), typeof(Thickness), typeof(RadBorder), default(Thickness));

        public static readonly BindableProperty CornerRadiusProperty =
            BindableProperty.Create(nameof(CornerRadius), typeof(Thickness), typeof(RadBorder), default(Thickness));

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

        public Thickness CornerRadius
        {
            get { return (Thickness)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
    }
}
