/*
 * Xamarin.Forms Frame dialog whose code-behind returns keyboard focus to the element named Entry:
 * after a layout change, when the bound view model has a selected analyzer, it waits 500 ms, and
 * after a picker selection change it waits 200 ms.
 */
using System;
using System.Threading.Tasks;
using CyvoTro.Freedom.ViewModels.Dialog;
using Prism;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManualPpmDialog : Frame
    {
        public ManualPpmDialog()
        {
            InitializeComponent();
        }
        
        private async void ManualPpmDialog_OnLayoutChanged(object sender, EventArgs e)
        {
            //Hack to make sure that the entry box is in focus at startup
            if ((BindingContext as ManualPpmDialogViewModel).SelectedAnalyzer != null)
            {
                await Task.Delay(500);
                Entry.Focus();
            }
        }

        /// <summary>
        /// Awaiting the delay frees the UI thread, and focus is requested only once the delay ends.
        /// </summary>
        private async void Picker_OnSelectedIndexChanged(object sender, EventArgs e)
        {
            await Task.Delay(200);
            Entry.Focus();
        }
    }
}
