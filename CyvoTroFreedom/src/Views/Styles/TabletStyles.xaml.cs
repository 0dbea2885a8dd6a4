/*
 * A ResourceDictionary whose entries are defined in its XAML, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabletStyles : ResourceDictionary
    {
        public TabletStyles()
        {
            // Loads the XAML entries into this dictionary; without this call it stays empty.
            InitializeComponent();
        }
    }
}
