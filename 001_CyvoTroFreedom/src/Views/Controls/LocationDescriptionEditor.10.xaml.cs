using CG.Commons;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationDescriptionEditor : ContentView
    {
    }
}
