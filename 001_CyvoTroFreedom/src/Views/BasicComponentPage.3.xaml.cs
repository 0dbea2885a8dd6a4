using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.Views.CustomControls;
using Prism.Commands;
using Prism.Common;
using Telerik.XamarinForms.DataGrid;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BasicComponentPage : ContentPage
    {
    }
}
