// Stands in for Prism's DialogParameters.
using Prism.Common;

namespace Prism.Services.Dialogs
{
    /// <summary>Values passed to a dialog and back from it; the app derives its own packages from it.</summary>
    public class DialogParameters : ParametersBase, IDialogParameters
    {
    }
}
