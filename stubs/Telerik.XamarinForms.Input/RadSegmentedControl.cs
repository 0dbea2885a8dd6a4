// Stands in for Telerik's RadSegmentedControl (Telerik.XamarinForms.Input): a row of choices with one selected index, bound two-way.
using System.Collections;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Input
{
    public class RadSegmentedControl : View
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(RadSegmentedControl));

        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(RadSegmentedControl), -1, BindingMode.TwoWay);

        /// <summary>The choices, one segment each.</summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>Index of the chosen segment; -1 when none is chosen.</summary>
        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }
    }
}
