/*
 * Code-behind for a Xamarin.Forms view whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditLandmarkDialog : ContentView
    {
        public EditLandmarkDialog()
        {
            // Builds the XAML-defined elements, so they exist only after this call.
            InitializeComponent();
        }
    }
}
