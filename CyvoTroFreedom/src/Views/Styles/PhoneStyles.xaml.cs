/*
 * Backs a XAML resource dictionary whose styles are loaded when it is constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace CyvoTro.Freedom.Views.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhoneStyles : ResourceDictionary
    {
        public PhoneStyles()
        {
            // Fills the dictionary from its compiled XAML markup.
            InitializeComponent();
        }
    }
}
