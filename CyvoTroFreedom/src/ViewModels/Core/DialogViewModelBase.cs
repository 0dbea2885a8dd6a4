/*
 * Base for Prism dialog view models: it keeps the injected logger for subclasses, always allows
 * closing, and gives subclasses Close, which raises RequestClose to end the dialog.
 */
using Cyvotro.Common.Services;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace CyvoTro.Freedom.ViewModels.Core
{
    internal abstract class DialogViewModelBase : BindableBase, IDialogAware
    {
        protected DialogViewModelBase(ILoggingService log)
        {
            Log = log;
        }

        protected ILoggingService Log { get; }

        public virtual bool CanCloseDialog()
        {
            return true;
        }

        public virtual void OnDialogClosed()
        {
        }

        public virtual void OnDialogOpened(IDialogParameters parameters)
        {
        }

        public event Action<IDialogParameters> RequestClose;

        protected void Close(IDialogParameters parameters = null)
        {
            // Null becomes an empty parameter set, so RequestClose handlers never receive null.
            RequestClose?.Invoke(parameters ?? new DialogParameters());
        }
    }
}
