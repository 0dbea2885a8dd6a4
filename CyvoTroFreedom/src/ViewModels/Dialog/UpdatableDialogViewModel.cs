/*
 * Shows a dialog whose content is an UpdatableDialogPackage supplied by the caller. On open it
 * installs a CloseCommand on the package, so whoever holds the package can close the dialog.
 */
using CyvoTro.Freedom.NavigationParameters;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    public class UpdatableDialogViewModel : BindableBase, IDialogAware
    {
        public event Action<IDialogParameters> RequestClose;

        private UpdatableDialogPackage _package;

        /// <summary>
        /// Supplied as "UIAction". Close runs its callback through it, so without it Close does
        /// nothing.
        /// </summary>
        private Action<System.Action> _uiAction;

        public UpdatableDialogPackage Package
        {
            get => _package;
            set => SetProperty(ref _package, value);
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void Close()
        {
            _uiAction?.Invoke(() =>
            {
                RequestClose?.Invoke(new DialogParameters() { { UpdatableDialogPackage.Key, Package } });
            });
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.TryGetValue(UpdatableDialogPackage.Key, out UpdatableDialogPackage package))
            {
                Package = package;

                parameters.TryGetValue("UIAction", out Action<System.Action> uiAction);
                _uiAction = uiAction;

                Package.CloseCommand = new DelegateCommand(Close);
            }
            else
            {
                // Without a package, the dialog closes right away with null parameters.
                RequestClose?.Invoke(null);
            }
        }
    }
}
