using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; Prism's AutowireViewModel in the XAML supplies it.
        /// </summary>
        public HomePage()
        {
            InitializeComponent();
        }
    }
}
