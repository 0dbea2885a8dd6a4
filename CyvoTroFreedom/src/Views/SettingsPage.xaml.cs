/*
 * Settings screen that caches its view model from the binding context when shown and routes the
 * back button to the main page.
 */
using CyvoTro.Freedom.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        private SettingsPageViewModel _viewModel;
        
        public SettingsPage()
        {
            InitializeComponent();
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Any other binding context type leaves the cached view model unchanged.
            if (!(BindingContext is SettingsPageViewModel)) return;
            _viewModel = (SettingsPageViewModel) BindingContext;
        }
        
        protected override bool OnBackButtonPressed()
        {
            _viewModel.MainPageNavigate();
            // Returning true marks the press handled, so the default back navigation does not also
            // run.
            return true;
        }
    }
}
