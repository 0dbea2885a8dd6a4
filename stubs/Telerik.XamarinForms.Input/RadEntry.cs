// Stands in for Telerik's RadEntry (Telerik.XamarinForms.Input): Xamarin.Forms' Entry (Text two-way, Keyboard, IsPassword, fonts) plus padding and a border style.
using Xamarin.Forms;

namespace Telerik.XamarinForms.Input
{
    /// <summary>A text entry; text, keyboard, password and font handling are those of Xamarin.Forms' Entry.</summary>
    public class RadEntry : Entry
    {
        public static readonly BindableProperty PaddingProperty =
            BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(RadEntry), default(Thickness));

        public static readonly BindableProperty BorderStyleProperty =
            BindableProperty.Create(nameof(BorderStyle), typeof(BorderStyle), typeof(RadEntry));

        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        public BorderStyle BorderStyle
        {
            get { return (BorderStyle)GetValue(BorderStyleProperty); }
            set { SetValue(BorderStyleProperty, value); }
        }
    }
}
