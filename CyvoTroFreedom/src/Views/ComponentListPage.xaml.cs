/*
 * Code-behind for a component list page: when the binding context becomes a
 * ComponentListPageViewModel, it gives the view model a callback that scrolls the list to an item
 * on the main thread, and two list events both request the next component set.
 */
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using System.Threading.Tasks;
using CyvoTro.Freedom.ViewModels;
using Telerik.XamarinForms.Primitives;
using Xamarin.Essentials;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComponentListPage : ContentPage
    {
        public ComponentListPage()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Any other binding context, null included, installs no scroll callback.
            if (!(BindingContext is ComponentListPageViewModel vm)) return;
            vm.DoUiScroll = c =>
            {
                if (MainThread.IsMainThread)
                {
                    try { ComponentList.ScrollTo(c, position: ScrollToPosition.MakeVisible, animate: true); } catch { }
                }
                else
                {
                    // Calls from background threads are queued to the main thread, and scroll
                    // exceptions are swallowed on both paths.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        try { ComponentList.ScrollTo(c, position: ScrollToPosition.MakeVisible, animate: true); } catch { }
                    });
                }
            };
        }

        private void ListView_OnLoadOnDemand(object sender, System.EventArgs e)
        {
            (BindingContext as ComponentListPageViewModel)?.LoadNextComponentSet(false);
        }

        private void ComponentList_OnRemainingItemsThresholdReached(object sender, System.EventArgs e)
        {
            // Unlike the load-on-demand handler, this one loads on a thread-pool thread without
            // awaiting it.
            Task.Run(() => { (BindingContext as ComponentListPageViewModel)?.LoadNextComponentSet(false); });
        }
    }
}
