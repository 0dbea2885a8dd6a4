/*
 * Hosts a dialog whose content and close command come from an UpdatableDialogPackage passed in the
 * parameters. On open it stores the package, takes an optional "UIAction" delegate and wires the
 * package's CloseCommand to Close. Close returns the package through RequestClose by way of that
 * delegate. When no package is passed, the dialog asks to close at once with null.
 */
using System;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.NavigationParameters;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    internal class EnableLocationDialogViewModel : BindableBase, IDialogAware
    {
        private UpdatableDialogPackage _package;
        private Action<Action> _uiAction;

        #region IDialogAware

        public event Action<IDialogParameters> RequestClose;

        #endregion

       public UpdatableDialogPackage Package
        {
            get => _package;
            set => SetProperty(ref _package, value);
        }

        #region IDialogAware

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void Close()
        {
            // Nothing happens when no "UIAction" was supplied, because the close request is raised
            // only through that delegate.
            _uiAction?.Invoke(() => RequestClose?.Invoke(new DialogParameters{{
                    UpdatableDialogPackage.Key, Package
                }}));
        }


        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.TryGetValue(UpdatableDialogPackage.Key, out UpdatableDialogPackage package))
            {
                Package = package;
                parameters.TryGetValue("UIAction", out Action<Action> action);
                _uiAction = action;
                Package.CloseCommand = new DelegateCommand(Close);
            }
            else
            {
                RequestClose?.Invoke(null);
            }
        }

        #endregion
    }
}
