/*
 * Code-behind for a dialog with three signature pads: permit, fire watch and time keeper. Each
 * button shows or hides its pad's grid and focuses the pad. After every completed stroke, the pad
 * is rendered as a PNG and its bytes are stored on the matching property of the bound
 * ConfinedSpaceDialogViewModel.
 */
using CyvoTro.Freedom.ViewModels.Dialog;
using SignaturePad.Forms;
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfinedSpaceDialog : ContentView
    {
        public ConfinedSpaceDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Toggles visibility, so a second click hides the grid again; focus moves to the pad on
        /// both clicks.
        /// </summary>
        private void PermitSig_OnClicked(Object sender, EventArgs e)
        {
            this.permitSigGrid.IsVisible = !this.permitSigGrid.IsVisible;
            this.permitSignature.Focus();
        }

        /// <summary>
        /// Same toggle-and-focus pattern for the fire watch pad.
        /// </summary>
        private void FireSig_OnClicked(Object sender, EventArgs e)
        {
            this.fireWatchSigGrid.IsVisible = !this.fireWatchSigGrid.IsVisible;
            this.fireWatchSignature.Focus();
        }

        /// <summary>
        /// Same toggle-and-focus pattern for the time keeper pad.
        /// </summary>
        private void TimeSig_OnClicked(Object sender, EventArgs e)
        {
            this.timeKeeperSigGrid.IsVisible = !this.timeKeeperSigGrid.IsVisible;
            this.timeKeeperSignature.Focus();
        }

        /// <summary>
        /// Runs after every stroke and re-renders the whole pad each time, so the view model always
        /// holds the complete signature drawn so far.
        /// </summary>
        private async void PermitSignature_OnStrokeCompleted(Object sender, EventArgs e)
        {
            using (Stream Image = await (sender as SignaturePadView)
                                        .GetImageStreamAsync(SignatureImageFormat.Png, Color.Black, true, true))
            {
                // Copying into a MemoryStream lets ToArray return a byte array that remains usable
                // after both streams are disposed.
                using (MemoryStream memory = new MemoryStream())
                {
                    Image.CopyTo(memory);
                    (this.BindingContext as ConfinedSpaceDialogViewModel)
                        .PermitSignature = memory.ToArray();
                }
            }
        }

        /// <summary>
        /// Same capture as the permit handler, writing FireWatchSignature.
        /// </summary>
        private async void FireWatchSignature_OnStrokeCompleted(Object sender, EventArgs e)
        {
            using (Stream Image = await (sender as SignaturePadView)
                                        .GetImageStreamAsync(SignatureImageFormat.Png, Color.Black, true, true))
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    Image.CopyTo(memory);
                    (this.BindingContext as ConfinedSpaceDialogViewModel)
                        .FireWatchSignature = memory.ToArray();
                }
            }
        }

        /// <summary>
        /// Same capture again, writing TimeKeeperSignature.
        /// </summary>
        private async void TimeKeeperSignature_OnStrokeCompleted(Object sender, EventArgs e)
        {
            using (Stream Image = await (sender as SignaturePadView)
                                        .GetImageStreamAsync(SignatureImageFormat.Png, Color.Black, true, true))
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    Image.CopyTo(memory);
                    (this.BindingContext as ConfinedSpaceDialogViewModel)
                        .TimeKeeperSignature = memory.ToArray();
                }
            }
        }
    }
}
