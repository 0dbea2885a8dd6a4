/*
 * Code-behind for a Frame whose layout comes from its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AttemptChecklistDialog : Frame
    {
        public AttemptChecklistDialog()
        {
            // Builds the XAML-declared child views; without this call the frame stays empty.
            InitializeComponent();
        }
    }
}
