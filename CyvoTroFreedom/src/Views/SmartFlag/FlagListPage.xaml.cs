/*
 * Code-behind that takes its view model from the binding context when shown and sends the back
 * button to that view model's main-page navigation.
 */
using CyvoTro.Freedom.ViewModels.SmartFlag;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.SmartFlag
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FlagListPage : ContentPage
    {
        private FlagListPageViewModel _viewModel;

        public FlagListPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing() {
            base.OnAppearing();
            // A binding context of another type leaves the earlier stored view model in place.
            if (!(BindingContext is FlagListPageViewModel list)) return;
            _viewModel = list;
        }

        protected override bool OnBackButtonPressed() {
            _viewModel.MainPageNavigate();
            // Returning true consumes the back press, so the default page pop does not run.
            return true;
        }
    }
}
