/*
 * Code-behind for a dialog frame whose view model comes from the BindingContext that the XAML
 * sets. It listens to the view model's property changes to scroll the choice list to the top when
 * the message changes, and to focus the text entry when it becomes visible with no choices.
 * Control events write the signature image and the chosen option into ViewModel.Package.
 */
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.ViewModels.Dialog;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdatableDialog : Frame
    {
        private UpdatableDialogViewModel ViewModel;

        public UpdatableDialog()
        {
            InitializeComponent();

            // This runs after InitializeComponent, so the BindingContext set by the XAML is
            // already in place; the subscription below needs it to be an UpdatableDialogViewModel.
            ViewModel = BindingContext as UpdatableDialogViewModel;

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Property names are matched against UpdatableDialogPackage members, so these names
            // must be raised through the view model's PropertyChanged.
            if (e.PropertyName == nameof(UpdatableDialogPackage.MessageTop))
            {
                ChoiceList?.ScrollTo(0, position: ScrollToPosition.MakeVisible, animate: true);
            }
            else if (e.PropertyName == nameof(UpdatableDialogPackage.IsTextEntryVisible))
            {
                if (ViewModel.Package.IsTextEntryVisible && !ViewModel.Package.Choices.Any())
                {
                    // Set the cursor position at the end of the entry text.
                    if (!string.IsNullOrWhiteSpace(Entry.Text))
                        Entry.CursorPosition = Entry.Text.Length;

                    // Focus on the entry so the user can immediately start typing.
                    Entry.Focus();
                }
            }
        }

        /// <summary>
        /// Each completed stroke exports the whole pad as a PNG, so Signature always holds the full
        /// drawing, not just the last stroke.
        /// </summary>
        private async void Signature_OnStrokeCompleted(object sender, EventArgs e)
        {
            using (var stream = await this.signaturePad.GetImageStreamAsync(SignaturePad.Forms.SignatureImageFormat.Png,
                Color.Black, true, true))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    this.ViewModel.Package.Signature = ms.ToArray();
                }
            }
        }

        private void SignaturePad_OnCleared(object sender, EventArgs e)
        {
            // A null signature marks the pad as empty.
            ViewModel.Package.Signature = null;
        }

        private void Picker_OnSelectedIndexChanged(object sender, EventArgs e)
        {
            // Events from the picker are ignored unless it is the visible choice control, so only
            // that control sets SelectedChoice.
            if (!ViewModel.Package.IsChoicePickerVisible)
                return;

            var picker = (Picker)sender;

            // Set the view model's selected option.
            ViewModel.Package.SelectedChoice = picker.SelectedItem?.ToString();
        }

        private void ChoiceList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same guard as the picker handler, applied to the list.
            if (!ViewModel.Package.IsChoiceListVisible)
                return;

            var collectionView = (CollectionView)sender;

            // Set the view model's selected option.
            ViewModel.Package.SelectedChoice = collectionView.SelectedItem?.ToString();
        }
    }
}
