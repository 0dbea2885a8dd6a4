/*
 * Code-behind for a dialog whose constructor only loads its XAML-compiled layout.
 */
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeakImageDialog
    {
        public LeakImageDialog()
        {
            // Named XAML elements stay null until this call builds them.
            InitializeComponent();
        }
    }
}
