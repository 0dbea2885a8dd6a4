/*
 * Xamarin.Forms page whose layout comes from XAML markup compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace CyvoTro.Freedom.Views
{   
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LandmarksPage : ContentPage {

        public LandmarksPage()
        {
            // Builds the controls declared in the XAML.
            InitializeComponent();
        }
    }
}
