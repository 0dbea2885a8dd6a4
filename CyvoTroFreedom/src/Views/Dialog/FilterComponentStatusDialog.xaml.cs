/*
 * Dialog view built as a Frame, with its content defined in compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CyvoTro.Freedom.Resources;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterComponentStatusDialog : Frame
    {
        public FilterComponentStatusDialog()
        {
            // Builds the XAML content; elements named in the markup stay unset until this runs.
            InitializeComponent();
        }
    }
}
