/*
 * Code-behind for a Frame whose layout comes from paired XAML, compiled at build time.
 */
using Prism.Navigation.Xaml;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComponentDetailsDialog : Frame
    {
        public ComponentDetailsDialog()
        {
            // Builds the elements declared in the XAML; without this call the frame stays empty.
            InitializeComponent();
        }
    }
}
