/*
 * Code-behind for a Xamarin.Forms page that takes its view model from the binding context when
 * shown and routes the back button to that view model's main-page navigation.
 */
using CyvoTro.Freedom.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SensitivityCheckPage
    {
        private SensitivityCheckPageViewModel _viewModel;

        public SensitivityCheckPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A null or other binding context leaves _viewModel as it was.
            if(!(BindingContext is SensitivityCheckPageViewModel))
                return;
            
            _viewModel = (SensitivityCheckPageViewModel) BindingContext;
        
        }

        protected override bool OnBackButtonPressed()
        {
            _viewModel.MainPageNavigate();
            // Returning true marks the press handled, so the platform's default back navigation is
            // skipped.
            return true;
        }
    }
}
