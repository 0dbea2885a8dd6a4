// Stands in for Telerik's RadNumericInput (Telerik.XamarinForms.Input): a view holding a number, bound two-way.
using Xamarin.Forms;

namespace Telerik.XamarinForms.Input
{
    public class RadNumericInput : View
    {
        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(double?), typeof(RadNumericInput), null, BindingMode.TwoWay);

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
    }
}
