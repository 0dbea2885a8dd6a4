using CyvoTro.Freedom.ViewModels.Dialog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationDescriptionEditorDialog : Frame
    {
        public LocationDescriptionEditorDialog()
        {
            // Loads the compiled XAML, whose bindings expect a
            // LocationDescriptionEditorDialogViewModel binding context.
            InitializeComponent();
        }
    }
}
