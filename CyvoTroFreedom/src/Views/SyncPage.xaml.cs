/*
 * Captures the page's SyncPageViewModel when it appears and sends the hardware back button to that
 * view model's main-page navigation.
 */
using CyvoTro.Freedom.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SyncPage : ContentPage
    {
        private SyncPageViewModel _viewModel;
        public SyncPage()
        {
            InitializeComponent();
		}

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A non-matching binding context leaves _viewModel unchanged.
            if (!(BindingContext is SyncPageViewModel)) return;

            _viewModel = (SyncPageViewModel) BindingContext;
        }
        protected override bool OnBackButtonPressed()
        {
            _viewModel.MainPageNavigate();
            // Returning true marks the press handled, suppressing default back navigation.
            return true;
        }
	}
}
