/*
 * A title bar view that shows a title and opens or closes a popup menu. Each toggle subscribes to
 * the bound TitleBarViewModel, so a later change to its SelectedMenuItem closes the popup.
 */
using CyvoTro.Freedom.ViewModels.Core;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Core
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TitleBarView : ContentView
    {
        public TitleBarView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Title reads and writes the label's text directly.
        /// </summary>
        public string Title
        {
            get => TitleLabel.Text;
            set => TitleLabel.Text = value;
        }

        private void ToggleMenu(object sender, System.EventArgs e)
        {
            if (BindingContext is TitleBarViewModel vm)
            {
                // Removing before adding leaves at most one handler from this view, however often
                // the menu is toggled.
                vm.PropertyChanged -= Vm_PropertyChanged;
                vm.PropertyChanged += Vm_PropertyChanged;
            }

            popup.IsOpen = !popup.IsOpen;
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedMenuItem")
            {
                // Popup state is changed on the main thread; a change raised on another thread is
                // queued there instead.
                if (MainThread.IsMainThread)
                {
                    popup.IsOpen = false;
                }
                else
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        popup.IsOpen = false;
                    });
                }
            }
        }
    }
}
