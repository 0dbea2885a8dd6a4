/*
 * Code-behind for a flyout page: after the page loads its compiled XAML layout, selecting a list
 * item hides the flyout pane.
 */
using CyvoTro.Freedom.Models;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.Views.Converters;
using CyvoTro.Freedom.Views.Styles;
using Cyvotro.Common;
using Prism.Ioc;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Core
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : FlyoutPage
    {
        public MenuPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any selection change closes the menu.
        /// </summary>
        private void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The pane is hidden only if it is showing, so a selection made while it is closed
            // leaves it as it is.
            if (IsPresented)
            {
                IsPresented = false;
            }
        }
    }
}
