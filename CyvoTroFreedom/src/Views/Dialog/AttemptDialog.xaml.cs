/*
 * Code-behind for a XAML-compiled frame that forwards a focus event to the bound view model's
 * EditAttemptBy.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CyvoTro.Freedom.ViewModels.Dialog;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AttemptDialog : Frame
    {
        public AttemptDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Focus does nothing when BindingContext is null or is not an AttemptDialogViewModel.
        /// </summary>
        private void Entry_OnFocused(object sender, FocusEventArgs e)
        {
            (BindingContext as AttemptDialogViewModel)?.EditAttemptBy();
        }
        
    }
}
