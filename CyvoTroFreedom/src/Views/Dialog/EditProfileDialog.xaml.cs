/*
 * Code-behind for a Frame-based view whose content is declared in XAML, compiled at build time.
 */
using Prism.Services.Dialogs;
using Prism.Services.Dialogs.Xaml;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditProfileDialog : Frame
    {
        public EditProfileDialog()
        {
            // Builds the child elements declared in XAML; without this call the frame stays empty.
            InitializeComponent();
        }
    }
}
