using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectionConfigurationPage : ContentPage
    {
        /// <summary>
        /// Code-behind holds no logic; the view model is wired by Prism's ViewModelLocator
        /// autowiring.
        /// </summary>
        public ConnectionConfigurationPage()
        {
            // Must run first so the compiled XAML controls and bindings exist.
            InitializeComponent();
        }
    }
}
