using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// The leaking tag "EmissionPointDialog" asks about; the dialog closes with a new one holding
    /// SelectedEmissionPoint.
    /// </summary>
    public class EmissionPointDialogPackage : DialogParametersPackage
    {
        public string Tag { get => Get<string>(); set => Set(value); }
        public EmissionPoint SelectedEmissionPoint { get => Get<EmissionPoint>(); set => Set(value); }
    }
}
