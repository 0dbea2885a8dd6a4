/*
 * Page that stores its binding context as its view model each time it appears, and sends the back
 * button to that view model's main-page navigation.
 */
using CyvoTro.Freedom.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalibratePhxPage : ContentPage
    {
        CalibratePhxPageViewModel _viewModel;

        public CalibratePhxPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (BindingContext is CalibratePhxPageViewModel viewModel)
            {
                _viewModel = viewModel;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Relies on OnAppearing having already stored the view model.
            _viewModel.MainPageNavigate();

            // Returning true cancels the platform's default back navigation.
            return true;
        }

    }
}
