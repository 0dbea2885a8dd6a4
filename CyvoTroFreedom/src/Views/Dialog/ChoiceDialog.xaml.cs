/*
 * Dialog view built as a Frame whose layout comes from its paired XAML markup.
 */
using Prism.DryIoc;
using Prism.Ioc;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChoiceDialog : Frame
    {
        public ChoiceDialog()
        {
            // Loads the XAML-declared content; without this call the frame shows nothing.
            InitializeComponent();
        }
    }
}
