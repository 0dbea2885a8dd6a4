/*
 * Page that loads its XAML-defined layout, then reads its binding context as a
 * FixTagPageViewModel.
 */
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.ViewModels;
using Telerik.XamarinForms.DataGrid;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FixTagPage : ContentPage
    {
        public FixTagPage()
        {
            // Runs before the cast so any binding context assigned in the XAML is present.
            InitializeComponent();
            // The `as` cast gives null, not an exception, when the context is unset or another
            // type.
            var vm = BindingContext as FixTagPageViewModel;
        }
    }
}
