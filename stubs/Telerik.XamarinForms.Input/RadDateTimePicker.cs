// Stands in for Telerik's RadDateTimePicker (Telerik.XamarinForms.Input): a view holding a date, bound two-way.
using System;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Input
{
    public class RadDateTimePicker : View
    {
        public static readonly BindableProperty DateProperty =
            BindableProperty.Create(nameof(Date), typeof(DateTime?), typeof(RadDateTimePicker), null, BindingMode.TwoWay);

        public DateTime? Date
        {
            get { return (DateTime?)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }
    }
}
