// Stands in for Prism's IDialogResult.
using System;

namespace Prism.Services.Dialogs
{
    /// <summary>What a closed dialog hands back; Exception is set when the dialog could not be shown or closed.</summary>
    public interface IDialogResult
    {
        Exception Exception { get; }
        IDialogParameters Parameters { get; }
        ButtonResult Result { get; }
    }
}
