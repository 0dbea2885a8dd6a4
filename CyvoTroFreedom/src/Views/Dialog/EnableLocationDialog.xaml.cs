/*
 * Content view whose layout comes wholly from its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EnableLocationDialog : ContentView
    {
        public EnableLocationDialog()
        {
            // Loads the markup's controls; without this call the view stays empty.
            InitializeComponent();
        }

    }
}
