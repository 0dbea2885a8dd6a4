/*
 * A Xamarin.Forms content view whose layout is compiled from XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageDialog : ContentView
    {
        public ImageDialog()
        {
            // Builds the controls declared in the paired XAML.
            InitializeComponent();
        }
    }
}
