using CyvoTro.Freedom.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchPage : ContentPage
    {
        private SearchPageViewModel _viewModel;

        public SearchPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Any other binding context leaves the field as it was.
            if (!(BindingContext is SearchPageViewModel)) return;

            _viewModel = (SearchPageViewModel)BindingContext;
        }

        /// <summary>
        /// Hardware back goes to the home page through the view model; true stops the default pop.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            _viewModel.MainPageNavigate();
            return true;
        }
    }
}
