using CyvoTro.Freedom.Data.Models;
using Prism.Mvvm;

using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EmissionPointDialog : Frame
    {
        public EmissionPointDialog()
        {
            // The XAML sets the view model through Prism's AutowireViewModel, not this code.
            InitializeComponent();
        }
    }
}
