/*
 * A Frame-based dialog view whose content is defined in compiled XAML.
 */
using Prism.Mvvm;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FixTagReconciliationDialog : Frame
    {
        public FixTagReconciliationDialog()
        {
            // Named XAML elements stay null until this call.
            InitializeComponent();
        }
    }
}
