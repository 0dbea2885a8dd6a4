/*
 * Caches the page's view model each time it appears, and handles the hardware back button by
 * asking that view model to navigate to the main page.
 */
using System;
using CyvoTro.Freedom.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectionListPage : ContentPage
    {
        #region Attributes

        /// <summary>
        /// Set only in OnAppearing, and only when the binding context is a
        /// ConnectionListPageViewModel.
        /// </summary>
        private ConnectionListPageViewModel _viewModel;

        #endregion
        #region Constructors

        public ConnectionListPage()
        {
            this.InitializeComponent();
        }

        #endregion
        #region Methods

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A null or other binding context leaves any earlier cached view model in place.
            if (!(this.BindingContext is ConnectionListPageViewModel))
                return;
            this._viewModel = (ConnectionListPageViewModel)this.BindingContext;
        }

        protected override Boolean OnBackButtonPressed()
        {
            // Requires OnAppearing to have cached the view model first.
            this._viewModel.MainPageNavigate();
            // True marks the press as handled, so Xamarin.Forms skips its default back navigation.
            return true;
        }

        #endregion
    }
}
