// Stands in for Prism's IDialogService.
using System;

namespace Prism.Services.Dialogs
{
    /// <summary>Shows registered dialogs by name.</summary>
    public interface IDialogService
    {
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }
}
