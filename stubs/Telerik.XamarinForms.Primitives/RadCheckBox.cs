// Stands in for Telerik's RadCheckBox (Telerik.XamarinForms.Primitives): Xamarin.Forms' CheckBox (IsChecked two-way) plus an unchecked colour.
using Xamarin.Forms;

namespace Telerik.XamarinForms.Primitives
{
    public class RadCheckBox : CheckBox
    {
        public static readonly BindableProperty UncheckedColorProperty =
            BindableProperty.Create(nameof(UncheckedColor), typeof(Color), typeof(RadCheckBox), Color.Default);

        public Color UncheckedColor
        {
            get { return (Color)GetValue(UncheckedColorProperty); }
            set { SetValue(UncheckedColorProperty, value); }
        }
    }
}
