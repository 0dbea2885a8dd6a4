/*
 * A Frame subclass whose visual content comes from its compiled XAML partial.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditTypePropertiesDialog : Frame
    {
        public EditTypePropertiesDialog()
        {
            // Builds the XAML content; named elements stay null before this call.
            InitializeComponent();
        }
    }
}
