/*
 * A Xamarin.Forms Frame whose contents come from XAML, which is compiled at build time and loaded
 * by the constructor.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddFromScratchDialog : Frame
    {
        public AddFromScratchDialog()
        {
            InitializeComponent();
        }
    }
}
