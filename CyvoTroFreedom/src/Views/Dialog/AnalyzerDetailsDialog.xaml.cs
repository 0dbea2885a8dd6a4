/*
 * A Xamarin.Forms Frame whose content is declared in compiled XAML and built when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Cyvotro.Common.Devices;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnalyzerDetailsDialog : Frame
    {
        public AnalyzerDetailsDialog()
        {
            // Elements named in the XAML stay null until this call returns.
            InitializeComponent();
        }
    }
}
