/*
 * Code-behind for a Xamarin.Forms page whose layout is defined in XAML and compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.SmartFlag
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddEditFlagPage : ContentPage
    {
        public AddEditFlagPage()
        {
            // Builds the XAML-declared controls, so named elements are only usable after this
            // call.
            InitializeComponent();
        }
    }
}
