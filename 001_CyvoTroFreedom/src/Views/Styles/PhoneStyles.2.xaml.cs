using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhoneStyles : ResourceDictionary
    {
    }
}
