/*
 * A dialog frame that starts its view model's monitoring once, on its first layout pass, then
 * unsubscribes so later layout changes never start it again.
 */
using CyvoTro.Freedom.ViewModels.Dialog;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class M21MonitorDialog : Xamarin.Forms.Frame
    {
        private bool _first = true;
        private object _sync = new object();

        public M21MonitorDialog()
        {
            this.InitializeComponent();
            this.LayoutChanged += M21MonitorDialog_LayoutChanged;
        }

        private void M21MonitorDialog_LayoutChanged(object sender, EventArgs e)
        {
            // The lock and flag stop two overlapping events from both starting monitoring.
            lock(_sync)
            {
                // If the binding context is not that view model, nothing starts, yet the flag is
                // still cleared.
                if(_first)
                {
                    (this.BindingContext as M21MonitorDialogViewModel)?.StartMonitoring();
                    _first = false;
                    this.LayoutChanged -= M21MonitorDialog_LayoutChanged;
                }
            }
        }
    }
}
