/*
 * A Frame subclass whose content comes from compiled XAML, loaded when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SmartFlagPropertyEditDialog : Frame
    {
        public SmartFlagPropertyEditDialog()
        {
            // Builds the markup-declared content; named XAML elements stay null until this call
            // runs.
            InitializeComponent();
        }
    }
}
