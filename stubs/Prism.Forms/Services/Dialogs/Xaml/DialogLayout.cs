// Stands in for Prism.Forms' DialogLayout: the size of a dialog relative to the page it covers.
using Xamarin.Forms;

namespace Prism.Services.Dialogs.Xaml
{
    /// <summary>Attached sizes of a dialog view, as fractions of the page size.</summary>
    public static class DialogLayout
    {
        public static readonly BindableProperty RelativeWidthRequestProperty =
            BindableProperty.CreateAttached("RelativeWidthRequest", typeof(double?), typeof(DialogLayout), null);

        public static readonly BindableProperty RelativeHeightRequestProperty =
            BindableProperty.CreateAttached("RelativeHeightRequest", typeof(double?), typeof(DialogLayout), null);

        public static double? GetRelativeWidthRequest(BindableObject bindable) => (double?)bindable.GetValue(RelativeWidthRequestProperty);

        public static void SetRelativeWidthRequest(BindableObject bindable, double? value) => bindable.SetValue(RelativeWidthRequestProperty, value);

        public static double? GetRelativeHeightRequest(BindableObject bindable) => (double?)bindable.GetValue(RelativeHeightRequestProperty);

        public static void SetRelativeHeightRequest(BindableObject bindable, double? value) => bindable.SetValue(RelativeHeightRequestProperty, value);
    }
}
