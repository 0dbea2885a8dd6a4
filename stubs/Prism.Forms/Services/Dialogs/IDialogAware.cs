// Stands in for Prism.Forms' IDialogAware.
using System;

namespace Prism.Services.Dialogs
{
    /// <summary>Implemented by dialog view models.</summary>
    public interface IDialogAware
    {
        bool CanCloseDialog();
        void OnDialogClosed();
        void OnDialogOpened(IDialogParameters parameters);

        /// <summary>Raised by the view model to close its dialog with the given result parameters.</summary>
        event Action<IDialogParameters> RequestClose;
    }
}
