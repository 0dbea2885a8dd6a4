/*
 * Code-behind for a Frame whose layout comes from its XAML, compiled at build time.
 */
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnalyzerListDialog : Xamarin.Forms.Frame
    {
        public AnalyzerListDialog()
        {
            // Builds the controls declared in the XAML; without this call the frame stays empty.
            InitializeComponent();
        }
    }
}
