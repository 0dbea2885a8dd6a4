using CyvoTro.Freedom.ViewModels.Dialog;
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
            // The sections built in code (the other parts of this class) go below the XAML's controls.
            var root = (StackLayout)Content;
            root.Children.Add(CreateLocationDescriptionSection());
            root.Children.Add(CreateRenEditorLayout());
            root.Children.Add(CreateSubRenLayout());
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
