/*
 * Xamarin.Forms page whose whole layout comes from its compiled XAML, with no added behavior.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.SmartFlag
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FlagDetailsPage : ContentPage
    {
        public FlagDetailsPage()
        {
            // Builds the controls declared in XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
