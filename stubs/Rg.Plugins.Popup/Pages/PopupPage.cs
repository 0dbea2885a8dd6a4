// Stands in for Rg.Plugins.Popup's PopupPage: a page shown over the current page.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    /// <summary>A page shown above the app's pages while it is on <see cref="Services.PopupNavigation.PopupStack"/>.</summary>
    public class PopupPage : ContentPage
    {
    }
}
