/*
 * Code-behind for a dialog view built on a Frame, with its layout compiled from XAML.
 */
using CyvoTro.Freedom.ViewModels.Dialog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditPrimitivePropertyDialog : Frame
    {
        public EditPrimitivePropertyDialog()
        {
            // Builds the elements declared in XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
