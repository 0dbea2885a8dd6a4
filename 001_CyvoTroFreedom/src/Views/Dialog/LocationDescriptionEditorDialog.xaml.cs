using CyvoTro.Freedom.ViewModels.Dialog;
using CyvoTro.Freedom.Views.Odata;
using Prism.Ioc;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationDescriptionEditorDialog : Frame
    {
        public LocationDescriptionEditorDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on every focus, not just the first; does nothing when the BindingContext is not a
        /// LocationDescriptionEditorDialogViewModel.
        /// </summary>
        private void Entry_OnFocused(object sender, FocusEventArgs e)
        {
            (BindingContext as LocationDescriptionEditorDialogViewModel)?.EditText();
        }
    }
}
