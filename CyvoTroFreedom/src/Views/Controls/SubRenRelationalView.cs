using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Controls
{
    /// <summary>
    /// The "SubREN Relational" panel of LocationDescriptionEditor, one of the templates in its list;
    /// its markup is LocationDescriptionEditor.xaml.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubRenRelationalView : ContentView
    {
        public SubRenRelationalView()
        {
            InitializeComponent();
        }
    }
}
