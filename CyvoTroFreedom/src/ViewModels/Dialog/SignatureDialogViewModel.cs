/*
 * Drives a signature-capture dialog set up by a SignatureDialogPackage passed under
 * SignatureDialogPackage.Key. On open it copies the title, message, button label and optional
 * caption from the package; if no package is found it closes at once with no result. OK is enabled
 * only when a non-empty signature byte array is set. It then writes the signature into the package
 * received on open and returns that package under the same key, while Cancel returns null.
 */
using System;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    internal class SignatureDialogViewModel : BindableBase, IDialogAware
    {
        private string _title;
        private string _message;
        private string _okButtonLabel;
        private byte[] _signature;
        /// <summary>
        /// Kept when the package's caption is null or empty.
        /// </summary>
        private string _caption = AppResources.SignOnTheLine;
        private SignatureDialogPackage _package;

        public event Action<IDialogParameters> RequestClose;

        public SignatureDialogViewModel()
        {

            CancelCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(null);
            });

            // ObservesProperty re-checks the predicate each time Signature changes, so a null or
            // zero-length array disables OK.
            OkCommand = new DelegateCommand(ExecuteOkCommand, () => Signature != null && Signature.Length > 0)
                .ObservesProperty(() => Signature);
        }


        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }
        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public string OkButtonLabel
        {
            get => _okButtonLabel;
            set => SetProperty(ref _okButtonLabel, value);
        }

        public byte[] Signature
        {
            get => _signature;
            set => SetProperty(ref _signature, value);
        }

        public string Caption
        {
            get => _caption;
            set => SetProperty(ref _caption, value);
        }

        public DelegateCommand CancelCommand { get; }
        public DelegateCommand OkCommand { get; }

        private void ExecuteOkCommand()
        {
            // Relies on OnDialogOpened having stored a package; the package received on open is
            // the one returned.
            _package.Signature = Signature;
            var dialogParameters = new DialogParameters();
            dialogParameters.Add(SignatureDialogPackage.Key, _package);
            RequestClose?.Invoke(dialogParameters);
        }
        
        #region IDialogAware Boilerplate

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.TryGetValue(SignatureDialogPackage.Key, out SignatureDialogPackage package))
            {
                _package = package;
                Title = _package.Title;
                Message = _package.Message;
                OkButtonLabel = _package.OkButtonLabel;
                if (!string.IsNullOrEmpty(_package.Caption))
                {
                    Caption = _package.Caption;
                }
            }
            else
            {
                // Without a package there is nothing to show or return, so the dialog closes with
                // null.
                RequestClose?.Invoke(null);
            }
        }

        #endregion
    }
}
