/*
 * Code-behind for a content view whose layout is defined in XAML, compiled at build time and
 * loaded when the view is constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    /// <summary>
    /// Implements the <see cref="Xamarin.Forms.ContentView" />
    /// </summary>
    /// <seealso cref="Xamarin.Forms.ContentView" />
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EvacuateDialog : ContentView
    {
        public EvacuateDialog()
        {
            // Builds the view's element tree from the compiled XAML; without this call the view
            // would stay empty.
            InitializeComponent();
        }
    }
}
