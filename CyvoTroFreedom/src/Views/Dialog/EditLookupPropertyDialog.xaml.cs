/*
 * Code-behind for a Frame whose content comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditLookupPropertyDialog : Frame
    {
        public EditLookupPropertyDialog()
        {
            // Builds the XAML-declared elements, which stay unavailable until this call has run.
            InitializeComponent();
        }
    }
}
